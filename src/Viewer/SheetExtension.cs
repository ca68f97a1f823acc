/*
 * Extension method deciding whether a sheet counts as vector.
 */
using System;
using static ralveto.Project;

public static class SheetExtension
{
    public static Boolean IsVector(this Sheet sheet)
    {
        // Null gives false; File or Data bodies, or the SheetsHelper check, give true.
        return sheet is not null && (sheet.BodyType == Sheet.BodyTypeEnum.File || sheet.BodyType == Sheet.BodyTypeEnum.Data || SheetsHelper.IsConnectedToZENROVEX(sheet));
    }
}
