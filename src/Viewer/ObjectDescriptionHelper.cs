/*
 * Returns the trimmed value of the first property whose key matches keyValue, ignoring case under
 * the current culture, and skips the evvirel_data and ecoScorecard entries. Missing properties or
 * no match give an empty string.
 */
using System;
using System.Collections.Generic;

using static SceneBuilder2;

public static class ObjectDescriptionHelper
{
	
	public static string GetDescriptionKeyValue(SceneBuilder.Obj obj, string keyValue)
	{
		IList<vim.EntryStringString> descriptor = SceneBuilder.Instance.Obj_LoadProperties(obj);
		if (descriptor == null)
			return String.Empty;
		
		foreach(vim.EntryStringString e in descriptor)
		{
			if(e.key == "evvirel_data" || e.key == "ecoScorecard")
				continue;

			var value = e.value.Trim();
            var key = e.key;
            if (!string.IsNullOrEmpty(key) && string.Equals(key, keyValue, StringComparison.CurrentCultureIgnoreCase))
            {
                return value;
            }
		}
		return String.Empty;
	}
}
