/*
 * Turns Revit parameter values into SheetCategoryValue, a comparable and equatable value of three
 * kinds: none, text or integer. GetSheetCategoryValue picks the kind from the parameter's storage
 * and definition type. Ordering puts None last, integers in numeric order, and everything else in
 * ordinal text order.
 */
using System;
using System.Globalization;
using LocResources;
using Autodesk.Revit.DB;
using vim;
using vim.Vimexp2;

namespace Evvirel
{
    public static class ParameterExtension
    {
        /// <summary>
        /// Define whether a sheet set is used in the export settings.
        /// </summary>
        /// <returns><c>true</c> if if a sheet set is used in the export settings.</returns>
        public static bool IsSheetSetUsed(this ExportParams exportParams)
        {
            return exportParams.sheetGroup != null && exportParams.sheetGroup.IsSheetSet;
        }

        /// <summary>
        /// Null or unset parameters give None, and string storage gives text, which the constructor
        /// turns into None when blank. Yes/No gives localized Yes or No text, Integer gives an
        /// integer, and every other type gives None.
        /// </summary>
        public static SheetCategoryValue GetSheetCategoryValue(this Parameter param)
        {
            if (param == null)
                return SheetCategoryValue.None;

            if (!param.HasValue)
                return SheetCategoryValue.None;

            if (param.StorageType == StorageType.String)
            {
                return new SheetCategoryValue(param.AsString());
            }

            ParameterType paramType = param.Definition.ParameterType;

            if (paramType == ParameterType.YesNo)
            {
                string content = param.AsInteger() != 0 ? LocResources.Resources.Yes : LocResources.Resources.No;
                return new SheetCategoryValue(content);
            }

            if (paramType == ParameterType.Integer)
            {
                return new SheetCategoryValue(param.AsInteger());
            }

            return SheetCategoryValue.None;
        }

        /// <summary>
        /// Joins number and name; for example, number A101 and name Plan give "A101 - Plan".
        /// </summary>
        public static string UIName(this ViewSheet sheet)
        {
            return (sheet.SheetNumber + " - " + sheet.Name);
        }
    }

    public struct SheetCategoryValue : IComparable<SheetCategoryValue>, IEquatable<SheetCategoryValue>
    {
        /// <summary>
        /// Display text for None: the localized none word in angle brackets.
        /// </summary>
        private static readonly string BlankString = "<" + LocResources.Resources.None + ">";

        /// <summary>
        /// Display text for every kind: the string itself, the invariant integer text, or
        /// BlankString.
        /// </summary>
        private readonly string fj;

        public enum EType
        {
            None,
            String,
            Integer,
        };
        private readonly EType type;
        private readonly int intValue;
        public string Value { get { return fj; } }

        /// <summary>
        /// Built from null, so its kind is None and its text is BlankString.
        /// </summary>
        public static SheetCategoryValue None = new SheetCategoryValue(null);

        /// <summary>
        /// Null, empty and whitespace-only strings all become None. intValue is set first because a
        /// struct constructor must assign every field before it returns.
        /// </summary>
        public SheetCategoryValue(string value)
        {
            intValue = default(int);

            if (!String.IsNullOrWhiteSpace(value))
            {
                type = EType.String;
                fj = value;
                return;
            }

            type = EType.None;
            fj = BlankString;
        }

        public SheetCategoryValue(int value)
        {
            type = EType.Integer;
            intValue = value;

            // Invariant culture keeps the text independent of the user's number settings.
            fj = intValue.ToString(NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// None sorts after every other value and ties with another None. Two integers compare
        /// numerically, so 2 comes before 10. Any other pair, including an integer against text,
        /// compares display text ordinally, where "10" comes before "2".
        /// </summary>
        public int CompareTo(SheetCategoryValue other)
        {
            if (type == EType.None)
                return other.type == EType.None ? (0) : (1);
            if (other.type == EType.None)
                return -1;

            if (type == other.type && type == EType.Integer)
            {
                return intValue.CompareTo(other.intValue);
            }
            return String.CompareOrdinal(Value, other.Value);
        }

        /// <summary>
        /// Mixes the text, the kind and the integer; values that are equal under Equals agree on
        /// all three, so they hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (((17 * 37 + (Value == null ? 0 : Value.GetHashCode())) * 37) + this.type.GetHashCode()) * 37 + intValue.GetHashCode();
        }

        public override bool Equals(object other)
        {
            return (other is SheetCategoryValue) && Equals((SheetCategoryValue)other);
        }

        /// <summary>
        /// Kinds must match. Any two None values are equal, integers compare by number, and text
        /// compares by exact string.
        /// </summary>
        public bool Equals(SheetCategoryValue other)
        {
            if (this.type != other.type) return false;
            if (this.type == EType.None) return true;
            if (this.type == EType.Integer) return this.intValue == other.intValue;

            return this.Value == other.Value;
        }

    }
}
