/*
 * Contracts for issue info fields: how they are viewed, edited singly or across several issues,
 * access-checked and refreshed, plus enums for apply order and filtering. Single-edit and
 * multi-edit items both View into a MarkerInfoGuiElements and refresh field accessibility.
 * Multi-edit items also offer TryApply and raise OnApplied. Fields for several issues expose
 * HasChanges, a per-issue CanApplyChangesTo, ApplyTo and an integer applyOrder. Responder
 * interfaces receive field changes, comment and read events, and attach state requests and
 * failures.
 */
using amazon.lib;
using static Markers2;
using ui.clashgroup;
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;
using vim.processors;
using static ui.clashgroup.ClashView;

namespace info
{
    public interface ISetProvider<DATA_PROVIDER>
    {
        void SetProvider(DATA_PROVIDER provider);
    }

    public interface IRefreshableBy<DATA>
    {
        void Refresh(DATA data);
    }

    public interface ICommonInfoField
    {
        void View(MarkerInfoGuiElements ge);

        void RefreshAccessibility();
    }

    public interface ISingleEditItem
    {
        string Id { get; }

        void View(MarkerInfoGuiElements ge);

        void RefreshFieldsAccessibility();

    }

    public interface IMultiEditItem
    {
        event Action OnApplied;

        void TryApply();

        void View(MarkerInfoGuiElements ge);

        void RefreshFieldsAccessibility();
    }

    public interface IEditableInfoField
    {
        event Action OnEdit;
    }

    /// <summary>
    /// Adds a per-issue HasAccess to the parameterless one inherited from IAccessChecker, so an
    /// implementer must provide both.
    /// </summary>
    public interface IIssueFieldAccesChecker : IAccessChecker
    {
        bool HasAccess(MarkerComponent issue);
    }

    public interface IAccessChecker
    {
        bool HasAccess();
    }

    public interface IHasClashInfo
    {
        Marker.ClashItem GetClashItem(ClashId clashId);
        /// <summary>
        /// Returns a bool and passes two ids through out parameters, which C# requires to be
        /// assigned on every return, whatever the bool is.
        /// </summary>
        bool GetClashIDs(int indx, out string id1, out string id2);
        HashSet<string> DetermineClashRedIds();
        ClashView.Status GetClashStatusData(Marker.ClashItem clashItem);
    }

    public interface IChangeVisible
    {
        void SetVisible(bool visible);
    }

    public interface IClearable
    {
        void Clear();
    }

    public interface IControllableInfo : input2.IToggleConsumer, input2.IConsumer
    {
        void ForceCloseAnyEditPanel();

        void Clear();

        void RefreshFieldsAccessibility();
    }

    /// <summary>
    /// OnDataChanged carries no payload, so listeners read the new value through GetData.
    /// </summary>
    public interface IDataProvider<DATA>
    {
        event Action OnDataChanged;

        DATA GetData();
    }

    public interface IDelimiterView : ui6.IViewPrefab
    {
        float HeightWithoutText { get; }

        float HeightWithText { get; }

        void Refresh(string text, bool labelVisible, float height);
    }

    public interface IIssueMultipleInfoField : ICommonInfoField
    {
        int applyOrder { get; }

        bool HasChanges();

        bool CanApplyChangesTo(MarkerComponent issue);

        void ApplyTo(MarkerComponent issue);
    }

    public interface IRespondToIssueFieldChange
    {
        void HandleFieldChanged(List<IssueChange> changes);
    }

    public interface IRespondToIssueProcoreChangeRequest
    {
        void HandleProcoreAttachStateRequestedToChange(MarkerComponent marker);

        void HandleProcoreAttachStateFailedToChange(MarkerComponent marker, ResultInfo result);
    }

    public interface IRespondToIssueTagsTeamChanges : IRespondToIssueFieldChange
    {
        void HandleMarkerCommentsAdded(MarkerComponent marker);

        void HandleCommentsReaded(MarkerComponent comp);

        void HandleMarkerReaded(MarkerComponent comp);
    }

    public enum InfoFieldFilter
    {
        ALL_ISSUES = 0,
        STAMP_ISSUES = 1
    }

    /// <summary>
    /// The first two members both equal 0, so once cast to int they cannot be told apart or ordered
    /// against each other; the remaining members run from 1 to 11.
    /// </summary>
    public enum InfoFieldsApplyOrder
    {
        СOLOR = 0,
        ABBREVIATION = 0,
        WATCHERS_ADD = 1,
        WATCHERS_REMOVE = 2,
        ASSIGNEE = 3,
        REPORTER = 4,
        STATUS = 5,
        PRIORITY = 6,
        TAGS_ADD = 7,
        TAGS_REMOVE = 8,
        DEADLINE = 9,
        MYWATCH = 10,
        VISIBILITY = 11
    }

    public interface iEditInfo : IToggleVisibilty, input2.IToggleConsumer, input2.IConsumer
    {
        bool IsOpen();
    }
}
