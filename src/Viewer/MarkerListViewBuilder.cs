/*
 * Binds the generic list builder to marker rows and their views.
 */
using UnityEngine;
using ui6;

public class MarkerListViewBuilder : ListViewBuilder<MarkerElement2, MarkerElementView>
{
}
