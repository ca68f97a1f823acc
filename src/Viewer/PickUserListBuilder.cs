/*
 * Reusable list controller pairing PickUserModel rows with PickUserView items; it adds no members.
 */
using ui5;
using UnityEngine;
using Button = ui5.TextButton5;

public class PickUserListBuilder : ReusableItemController5<PickUserModel, PickUserView>
{
}
