/*
 * Reusable list controller pairing PickLicenseModel rows with PickLicenseView items; it adds no
 * members.
 */
using UnityEngine;
using vim;
using Button = ui5.TextButton5;

public class PickLicenseListBuilder : ReusableItemController5<PickLicenseModel, PickLicenseView>
{
}
