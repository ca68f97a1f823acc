/*
 * Enumerations for markup styling and editing: arrowheads, colors, line types, opacity steps, text
 * alignment and style, draw order operations and rectangle kinds.
 */
using aux;
using amazon.lib;
using iGUI.events;
using info;
using MyJson = TinyJSON;
using TinyVectorGraphics;
using TinyVectorGraphics.Paths;
using UnityEngine;
using vim;
using vim.data_schema;
using vim.processors;
using K = vim.data_schema.Constants;
using static aux.MarkupHelper;
using input2;

namespace markup
{
    public enum ArrowheadTypeEnum
    {
        None,
        Type1,
        Type2,
        Type3,
        Type4
    }

    /// <summary>
    /// Eleven colors with implicit values, from White at 0 to Black at 10.
    /// </summary>
    public enum ColorTypeEnum
    {
        White,
        Red,
        Orange,
        Yellow,
        LightGreen,
        Green,
        LightBlue,
        Blue,
        Purple,
        Pink,
        Black
    }

    public enum LineTypeEnum
    {
        /// <summary>
        /// None is 0 in both line and arrowhead types, so a default value means none.
        /// </summary>
        None,
        Type1,
        Type2,
        Type3,
        Type4,
        Type5,
        Type6,
        Type7,
        Type8,
        Type9
    }

    public enum OpacityTypeEnum
    {
        /// <summary>
        /// Values are implicit: None is 0 and each OpacityN sits at N/10, so Opacity50 is 5 and
        /// Opacity100 is 10.
        /// </summary>
        None,
        Opacity10,
        Opacity20,
        Opacity30,
        Opacity40,
        Opacity50,
        Opacity60,
        Opacity70,
        Opacity80,
        Opacity90,
        Opacity100
    }

    public enum TextAlignmentEnum
    { 
        Left,
        Center,
        Right
    }

    public enum TextStyleEnum
    {
        Regular,
        CondensedBold
    }

    public enum eDrawOrederOperation
    {
        BRING_FORWARD,
        BRING_TO_FRONT,
        SEND_BACKWARD,
        SEND_TO_BACK
    }

    public enum eRectType
    {
        RECT,
        TEXT,
        ELLIPSE
    }
}
