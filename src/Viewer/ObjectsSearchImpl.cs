/*
 * Adds the filter field's text as a search statistic whenever the field loses focus holding
 * non-empty text.
 */
using layers;
using ui.text;
using UnityEngine;
using vim;

public class ObjectsSearchImpl : SimpleFilterViewImpl
{

	protected override void Start()
	{
		base.Start();
		TextField.unFocusCallback += FieldWasUnfocusedHandler;
	}

	private void FieldWasUnfocusedHandler(TextControl field)
	{
		if (string.IsNullOrEmpty(field.Value))
		{
			return;
		}
		Statistics.AddStat(StatActionType.Search, "request", field.Value);
	}
}
