/*
 * Matches triggers against a frame's input and fires their callbacks. For each trigger, the first
 * hotkey that matches is taken, and only then is the trigger's extra condition checked. On
 * success, the down key is consumed before the callback runs. With ReusableData, consuming removes
 * the key's entry, so later triggers in the same list that use that key no longer match.
 */
using aux;
using System.Collections.Generic;
using UnityEngine;
using ui.common;

namespace input2
{
    public static class Strategy
    {
        public static void Consume(IReusableData inputData, List<TriggerData> triggers)
        {
            if (triggers != null)
            {
                foreach (var data in triggers)
                {
                    bool conditionsChecked = false;
                    bool conditionsPassed = false;

                    // Hotkeys are tried in list order, and only the first match is used.
                    var hotkeyIndex = data.hotkeys.FindIndex(item => IsTriggered(inputData, item));
                    if (hotkeyIndex >= 0)
                    {
                        if (!conditionsChecked)
                        {
                            // A null condition counts as passed. Button-based conditions check
                            // visibility and interactability at this moment.
                            conditionsPassed = (data.additionalConditions == null || data.additionalConditions());
                            conditionsChecked = true;
                        }

                        if (conditionsPassed)
                        {
                            var hotkeyData = data.hotkeys[hotkeyIndex];
                            // Return also consumes KeypadEnter, matching IsKeyDown, where either
                            // key triggers a Return hotkey.
                            inputData.ConsumeKey(hotkeyData.downKey);
                            if (hotkeyData.downKey == KeyCode.Return)
                            {
                                inputData.ConsumeKey(KeyCode.KeypadEnter);
                            }

                            // Clears all sources so that no later consumer reacts to any input
                            // this frame.
                            if (hotkeyData.config.consumeAllIfTriggered)
                            {
                                inputData.ConsumeAllData();
                            }

                            if (data.callback != null)
                            {
                                data.callback();
                            }
                        }
                    }
                }
            }
        }

        static bool IsTriggered(IReusableData inputData, HotKeyConfig keyData)
        {
            if (IsKeyDown(inputData, keyData.downKey))
            {
                if (keyData.config.avaliableWhenFocusedField || !inputData.anyInputFocused)
                {
                    // When the config asks for it, the number of held trackable keys must equal
                    // the config's count, so one extra held key blocks the hotkey.
                    if (!keyData.config.onlyWhenPressedCountEqualsTotal || inputData.pressedKeysCount == keyData.pressedKeysCount)
                    {
                        return AllModifiersPressed(inputData, keyData.pressedModifiers);
                    }
                }
            }

            return false;
        }

        static bool IsKeyDown(IReusableData inputData, KeyCode downKey)
        {
            return inputData.IsKeyDown(downKey) || (downKey == KeyCode.Return && inputData.IsKeyDown(KeyCode.KeypadEnter));
        }

        /// <summary>
        /// LeftControl, LeftShift and LeftAlt stand for either side, and Alt also accepts AltGr.
        /// Any other modifier must be that exact key, held. An empty list passes.
        /// </summary>
        static bool AllModifiersPressed(IReusableData inputData, List<KeyCode> pressedModifiers)
        {
            foreach (var modifier in pressedModifiers)
            {
                bool allModifiersPressed = false;

                if (modifier == KeyCode.LeftControl)
                {
                    allModifiersPressed = inputData.AnyCtrlPressed();
                }
                else if (modifier == KeyCode.LeftShift)
                {
                    allModifiersPressed = inputData.AnyShiftPressed();
                }
                else if (modifier == KeyCode.LeftAlt)
                {
                    allModifiersPressed = inputData.AnyAltPressed();
                }
                else
                {
                    allModifiersPressed = inputData.IsKeyPressed(modifier);
                }

                if (!allModifiersPressed)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
