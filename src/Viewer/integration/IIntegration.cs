/*
 * Contracts for integration link tasks, integration list subviews and integration screen modes,
 * plus a flags enum of integrations.
 */
using System;
using UnityEngine;

namespace integration
{
    public interface IIntegrationLinkTask
    {
        event Action OnComplete;

        void Run();
    }

    public interface IIntegrationListScreenSubview
    {
        RectTransform container { get; }

        bool IsIntegrationActive { get; }

        string IntegrationSortingLabel { get; }

        void Init();

        void Refresh();
    }

    /// <summary>
    /// Members use separate bits (1, 2 and 4), so they combine with OR: the first and third
    /// together give 5, and None is 0.
    /// </summary>
    [Flags]
    public enum IntegrationFlags
    {
        None = 0,
        Procore = 1,
        Box = 2,
        Forge = 4
    }
}

namespace integration.procore
{
    public interface IProcoreIntegrationScreenMode
    {
        string GetTitleFormat();

        void ImitateActionBtnClick();

        void Activate();

        void Deactivate();
    }
}
