/*
 * Four overview kinds (sheet, image, 3D position and 2D sheet pin) with implicit values 0 to 3, so
 * reordering the members changes their numbers.
 */
using UnityEngine;
using ImageServerProject;
using vim;
using MarkerComponentMono = MarkerComponent;
using Object = UnityEngine.Object;
using aux;
using amazon.lib;
using amazon.lib.lang;
using iGUI;
using iGUI.Dialogs;
using rest;
using issue;
using static Markers2;
using Evvirel.Zenrovex;
using DataServices;
using loader;
using iGUI.events;
using input2;
using info;

namespace markup
{
    public enum HistoryOverView
    {
        SHEET,
        IMAGE,
        POSITION_3D,
        SHEET_PIN_2D
    }
}
