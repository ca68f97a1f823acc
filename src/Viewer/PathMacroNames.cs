/*
 * Desktop and MyDocuments cast their SpecialFolder values; CurrentProjectFolder is 100, distinct
 * from both.
 */
using System;

public enum PathMacroNames
{
    Desktop = (int)Environment.SpecialFolder.Desktop,
    MyDocuments = (int)Environment.SpecialFolder.MyDocuments,
    CurrentProjectFolder = 100,
}
