/*
 * Describes a named action: one callback, the hotkeys that can fire it, and an optional extra
 * condition that Strategy evaluates. The factory methods bind a UI button's click as the callback
 * and its visibility and interactability as the condition. The tooltip variants also push the
 * trigger's hotkey text onto the button or tooltip. Fill writes a list of triggers into an
 * Input2Log as "hotkeys: name" lines.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Linq;
using ui.common;
using UnityEngine;
using UnityEngine.UI;

namespace input2
{
    public partial class TriggerData
    {
        /// <summary>
        /// Shown in logs after the hotkey text.
        /// </summary>
        public string name;

        public Action callback { get; private set; }
        public List<HotKeyConfig> hotkeys { get; private set; }
        public Func<bool> additionalConditions { get; private set; }

        // Конструктор для простого случая, когда есть только один ключ и нет модификаторов. Пока других случаев не видно
        public TriggerData(string name, Action callback, KeyCode downKey) : this(name, callback, new HotKeyConfig(downKey))
        { }

        public TriggerData(string name, Action callback, params HotKeyConfig[] keyAndModifiersParams) : this(name, callback, null, keyAndModifiersParams)
        { }

        public TriggerData(string name, Action callback, Func<bool> additionalConditions, KeyCode downKey) : this(name, callback, additionalConditions, new HotKeyConfig(downKey))
        { }

        /// <summary>
        /// The chaining constructors end here. A missing callback or a null hotkey array is logged
        /// as an error, but the object is still built. A null array leaves an empty hotkey list,
        /// which Strategy never matches. Calling with no hotkey arguments passes an empty array
        /// rather than null, so that case is not logged.
        /// </summary>
        public TriggerData(string name, Action callback, Func<bool> additionalConditions = null, params HotKeyConfig[] keyAndModifiersParams)
        {
            this.name = name;
            this.callback = callback;

            if (callback == null)
            {
                Debug.LogError("KeyTriggerData callback == null, unexpected");
            }

            if (keyAndModifiersParams != null)
            {
                // Copies the array into a new list, so later changes to the caller's array do not
                // affect the trigger.
                hotkeys = keyAndModifiersParams.ToList();
            }
            else
            {
                hotkeys = new List<HotKeyConfig>();
                Debug.LogError("KeyTriggerData hotkeys is empty, unexpected");
            }

            this.additionalConditions = additionalConditions;
        }

        public string GetDebugHotKeysTooltip()
        {
            return GetHotKeysTooltip();
        }


        /// <summary>
        /// Gives short names to the left-side modifier codes, which Strategy treats as either side.
        /// Any other key uses its enum name; for example, KeyCode.Q gives Q.
        /// </summary>
        string LocalizeModifier(KeyCode modifier)
        {
            if (modifier == KeyCode.LeftControl)
            {
                return "Ctrl";
            }
            if (modifier == KeyCode.LeftShift)
            {
                return "Shift";
            }
            if (modifier == KeyCode.LeftAlt)
            {
                return "Alt";
            }

            return modifier.ToString();
        }

        #region Generate tigger data
        /// <summary>
        /// Builds the trigger, then pushes its hotkey text onto the button's tooltip.
        /// </summary>
        public static TriggerData GenerateWithTooltip(ToggleButton2 btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            var triggerData = Generate(btn, keyAndModifiersParams);
            btn.ForceHotkeysOnTooltip(triggerData.GetHotKeysTooltip());
            return triggerData;
        }

        public static TriggerData GenerateWithTooltip(Element btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            // Casts to Area to reuse the Area factory, so the element's visibility and Active flag
            // become the condition.
            var triggerData = Generate((Area)btn, keyAndModifiersParams);
            btn.ForceHotkeysOnTooltip(triggerData.GetHotKeysTooltip());
            return triggerData;
        }

        public static TriggerData Generate(Area btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            // Captures the button, so the condition reads its current state each time a hotkey
            // matches, not its state at creation.
            Func<bool> cond = () => btn.Visible && btn.Active;

            return new TriggerData(ProcessBtnName(btn.name), btn.FireOnClick, cond, keyAndModifiersParams);
        }

        public static TriggerData Generate(ToggleButton2 btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            Func<bool> cond = () => btn.Visible && btn.Interactable;

            return new TriggerData(ProcessBtnName(btn.name), btn.FireOnClick, cond, keyAndModifiersParams);
        }

        public static TriggerData Generate(ui5.ButtonToggle5 btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            Func<bool> cond = () => btn.IsVisible() && btn.IsInteractable;

            return new TriggerData(ProcessBtnName(btn.name), btn.FireOnClick, cond, keyAndModifiersParams);
        }

        /// <summary>
        /// A null tooltip is skipped, and the trigger is still returned.
        /// </summary>
        public static TriggerData GenerateWithTooltip(Button btn, StaticTooltip tooltip, params HotKeyConfig[] keyAndModifiersParams)
        {
            var triggerData = Generate(btn, keyAndModifiersParams);

            if (tooltip != null)
            {
                tooltip.SetHotkeys(triggerData.GetHotKeysTooltip());
            }

            return triggerData;
        }

        public static TriggerData Generate(Button btn, params HotKeyConfig[] keyAndModifiersParams)
        {
            Func<bool> cond = () => btn.IsVisible() && btn.IsInteractable();

            // Binds Invoke of the onClick event instance present at creation, so listeners added
            // to that event later are still called.
            return new TriggerData(ProcessBtnName(btn.name), btn.onClick.Invoke, cond, keyAndModifiersParams);
        }

        private static string ProcessBtnName(string name)
        {
            // Возможно, понадобится, если будут кнопки с одинаковым назначением, но разными именами
            return name;
        }

        #endregion

        #region Logging

        /// <summary>
        /// Indents the lines one level under a heading written by the caller, unless logTabs is
        /// false.
        /// </summary>
        public static void Fill(Input2Log log, List<TriggerData> triggers, bool logTabs = true)
        {
            if (logTabs)
            {
                log.AddTab();
            }

            foreach (var item in triggers)
            {
                log.Add(item.GetDebugHotKeysTooltip() + ": " + item.name);
            }

            if (logTabs)
            {
                log.RemoveTab();
            }
        }
        #endregion
    }
}
