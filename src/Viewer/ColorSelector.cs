/*
 * Keeps a color chosen from a fixed list and shows it on a button that opens a picker. Awake
 * selects the first listed color, then links the button, the picker and an outside-click source so
 * that a pick or an outside click hides the picker; OnDestroy removes the same links. Every
 * change, whether from Awake, ColorNum or the picker, goes through SetColor, which stores the
 * color, updates the button and raises ColorChangeEvent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class ColorSelector : ColorSelectorBase
{
    private void Awake()
    {
        // With an empty list nothing is selected and CurrentColor stays Color.clear.
        if (_availableColors.Count > 0)
        {
            SetColor(AvailableColors[0]);
            _colorPicker.Init(_availableColors, -1);
        }
        _colorButton.clickCallback += _colorPicker.Toggle;
        _colorPicker.onSelected += OnSelectedHandler;
        _colorPicker.clickedOnSelected += HideToggle;
        if (_externalClick)
            _externalClick.OnExternalClick += HideToggle;
    }

    private void OnDestroy()
    {
        // Each reference is tested with Unity's object check, so unsubscribing skips components
        // that were already destroyed during teardown.
        if (_colorButton)
            _colorButton.clickCallback -= _colorPicker.Toggle;
        if (_colorPicker)
        {
            _colorPicker.onSelected -= OnSelectedHandler;
            _colorPicker.clickedOnSelected -= HideToggle;
        }
        if (_externalClick)
            _externalClick.OnExternalClick -= HideToggle;
    }

    [SerializeField] private List<Color> _availableColors = new List<Color>();
    [SerializeField] private ColorUI5 _colorButton;
    [SerializeField] private GUIColorPicker5 _colorPicker;
    [SerializeField] private ExternalClick5 _externalClick;

    private Color _currentColor = Color.clear;

    public override List<Color> AvailableColors
    {
        get { return _availableColors; }
    }

    public override Color CurrentColor
    {
        get { return _currentColor; }
    }

    public override int ColorNum
    {
        get { return _colorPicker.SelectedIndex(); }
        set
        {
            // Setting the index that is already selected, or one outside the list, does nothing;
            // with three colors, 5 or -1 is ignored.
            if (!ColorNum.Equals(value))
            {
                if (value >= 0 && value < _availableColors.Count)
                {
                    _colorPicker.Select(value);
                    SetColor(_availableColors[value]);
                }
            }
        }
    }

    public override event Action<Color> ColorChangeEvent = c => { };

    private void OnSelectedHandler(Color color, int number)
    {
        // Picking the color that is already current raises no event and does not hide the picker
        // here.
        if (!color.Equals(_currentColor))
        {
            SetColor(color);
            _colorPicker.ToggleVisible(false);
        }
    }

    private void HideToggle()
    {
        _colorPicker.ToggleVisible(false);
    }

    private void SetColor(Color color)
    {
        // The field is set before the event fires, so handlers that read CurrentColor see the new
        // color.
        _currentColor = color;
        _colorButton.SetData(color);
        ColorChangeEvent(color);
    }
}
