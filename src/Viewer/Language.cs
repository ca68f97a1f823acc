/*
 * Plain data for one language: id and names, reservLanguage, a default flag, and a key-to-text
 * dictionary that starts empty.
 */
using System.Collections.Generic;

public class Language
{
	public string id;
	public string name;
	public string shortName;
	public string reservLanguage;
	public bool defaultLan;
	public Dictionary<string, string> dictionary = new Dictionary<string, string>();
}
