/*
 * Editable info fields for a stamp template, each tying one template field to a panel controller
 * and to an edit dialog. The generic base keeps the template, its category and the field key,
 * decides whether the field is inherited, and funnels every edit through ChangeTemplate.
 * ChangeTemplate writes the template, sends it through the presets API and refreshes the view.
 * Each subclass names its controller and builds view data from either the template's own value or
 * a value combined from template and category. It also builds dialog data with
 * ReturnFromEditHandler as the return callback, opens the dialog and applies the result. Editing
 * is allowed only while change operations are enabled and the ManageIssuePreset operation is
 * permitted.
 */
using System;
using System.Collections.Generic;
using aux;
using markup;
using services;
using vim;

namespace info
{
    /// <summary>
    /// Stamp templates may be changed by users who manage the project's issue presets.
    /// </summary>
    public class StampTemplateAccessChecker : IAccessChecker
    {
        public bool HasAccess()
        {
            // Both the global change switch and the preset-management operation must be on; if
            // either is off, editing is blocked.
            return GlobalObservers.isChangeOperationsEnabled.Value && MarkersHelper.IsEnabled(Marker.OP.ManageIssuePreset);
        }
    }

    /// <summary>
    /// A field of a stamp template. A field the template does not set is inherited from its
    /// category (parent preset); editing sets the template's own value and sends the preset.
    /// </summary>
    public abstract class StampTemplateSingleEditableInfo<DATA, EDIT_DATA, EDITED_DATA>
        : CommonSingleEditableInfo<DATA, EDIT_DATA, EDITED_DATA, StampTemplateAccessChecker>
    {
        /// <summary>
        /// The preset being edited; every subclass reads it without null checks, relying on
        /// HasDataForController.
        /// </summary>
        protected readonly MarkerPreset template;
        /// <summary>
        /// The parent preset, which may be null; the title field always passes null here.
        /// </summary>
        protected readonly MarkerPreset category;
        /// <summary>
        /// The key used to ask each preset whether it sets this field, which decides inheritance.
        /// </summary>
        protected readonly Marker.Field field;

        protected StampTemplateSingleEditableInfo(MarkerPreset template, MarkerPreset category, Marker.Field field)
            : base(new StampTemplateAccessChecker())
        {
            this.template = template;
            this.category = category;
            this.field = field;
            // Subclass constructor bodies run after this one, so fields they assign, such as
            // editable or stamps, are not yet set while Init runs.
            Init();
        }

        /// <summary>The template shows its category's value.</summary>
        protected bool isInherited
        {
            // Example: a template with no priority of its own, under a category that sets one, is
            // inherited; if the template sets it itself, or the category is null or does not set
            // it, the field is not inherited.
            get { return template != null && !template.IsExist(field) && category != null && category.IsExist(field); }
        }

        protected override bool HasDataForController()
        {
            // Without a template there is nothing to show, and the GetViewData methods below would
            // dereference null.
            return template != null;
        }

        /// <summary>Changes the template and sends it; the view follows.</summary>
        protected void ChangeTemplate(Action<MarkerPreset> change)
        {
            // The template is changed in place before sending, so the sent preset and the
            // refreshed view both carry the new value.
            change(template);
            Marker.api.Presets.Change(new List<MarkerPreset> { template });
            RefreshViewData(true);
        }
    }

    public class StampTemplateTitleSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerEditTitle.RefreshData, string>
    {
        /// <summary>
        /// Longer titles are cut, not rejected: a title of 300 characters keeps its first 255.
        /// </summary>
        const int MaxTitleLength = 255;
        private readonly bool editable;

        /// <summary>
        /// With no category, the title is never inherited, and its view data always passes false
        /// for isInherited.
        /// </summary>
        public StampTemplateTitleSingleEditableInfo(MarkerPreset template, bool editable) : base(template, null, Marker.Field.Title)
        {
            this.editable = editable;
            // Unlike the other template fields here, the title refreshes its view in its
            // constructor, and it passes false where ChangeTemplate passes true.
            RefreshViewData(false);
        }

        /// <summary>
        /// Each subclass names the controller that receives its view data.
        /// </summary>
        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get { return ge.titleFieldController; }
        }

        protected override bool EditButtonInteractable()
        {
            // The edit button needs the editable flag given at construction in addition to
            // HasChangeAccess.
            return editable && HasChangeAccess();
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), template.Title ?? string.Empty, MarkerInfoCommonField.Mode.NORMAL, false);
        }

        protected override GUIMarkerEditTitle.RefreshData GetEditData()
        {
            return new GUIMarkerEditTitle.RefreshData
            {
                title = template.Title ?? string.Empty,
                OnReturn = ReturnFromEditHandler,
                ValidatorFunc = a => a.Length > MaxTitleLength ? a.Substring(0, MaxTitleLength) : a
            };
        }

        protected override void OpenEdit(GUIMarkerEditTitle.RefreshData editData)
        {
            ge.ShowTitleEditInfo(new BaseGenericDataProvider<GUIMarkerEditTitle.RefreshData>(editData));
        }

        protected override void ApplyChanges(string editedData)
        {
            // A null result is stored as an empty title.
            ChangeTemplate(t => t.Title = editedData ?? string.Empty);
        }
    }

    public class StampTemplateAbrSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIStampTemplateEditABR.RefreshData, string>
    {
        /// <summary>Abbreviations are short upper-case codes shown in the stamp bubble.</summary>
        public const int MaxAbrLength = 5;
        /// <summary>
        /// Used to check whether an abbreviation is already in use; when it is null, every
        /// abbreviation may be applied.
        /// </summary>
        private readonly Stamps stamps;

        public StampTemplateAbrSingleEditableInfo(MarkerPreset template, MarkerPreset category, Stamps stamps) : base(template, category, Marker.Field.StampAbbr)
        {
            this.stamps = stamps;
        }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get { return ge.stampABRFieldController; }
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            // The view shows only the template's own abbreviation and never marks it as inherited,
            // even though a category is passed in.
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), template.StampAbbr ?? string.Empty, MarkerInfoCommonField.Mode.NORMAL, false);
        }

        public static string ValidateAbr(string abr)
        {
            // Example: " ab-123x " is trimmed to "ab-123x", upper-cased to "AB-123X" and cut to
            // five characters, giving "AB-12"; null gives an empty string.
            abr = (abr ?? string.Empty).Trim().ToUpperInvariant();
            return abr.Length > MaxAbrLength ? abr.Substring(0, MaxAbrLength) : abr;
        }

        protected override GUIStampTemplateEditABR.RefreshData GetEditData()
        {
            return new GUIStampTemplateEditABR.RefreshData
            {
                abr = template.StampAbbr ?? string.Empty,
                ValidatorFunc = ValidateAbr,
                CanApply = abr => stamps == null || !stamps.IsAbrUsed(abr, template),
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIStampTemplateEditABR.RefreshData editData)
        {
            ge.ShowStampTemplateABREditInfo(new BaseGenericDataProvider<GUIStampTemplateEditABR.RefreshData>(editData));
        }

        protected override void ApplyChanges(string editedData)
        {
            var abr = ValidateAbr(editedData);
            // An abbreviation that validates to empty, or that equals the current one, leaves the
            // template unchanged and nothing is sent.
            if (!string.IsNullOrEmpty(abr) && abr != template.StampAbbr)
                ChangeTemplate(t => t.StampAbbr = abr);
        }
    }

    public class StampTemplateIsPublicSingleInfo : StampTemplateSingleEditableInfo<ToggleInfoSingleField.RefreshData, GUIMarkerEditBool.RefreshData, RefNullable<bool>>
    {
        public StampTemplateIsPublicSingleInfo(MarkerPreset template, MarkerPreset category) : base(template, category, Marker.Field.Visibility) { }

        protected override IClearableSetHandler<ToggleInfoSingleField.RefreshData> Controller
        {
            get { return ge.publicToggleSingleController; }
        }

        private bool IsPublic()
        {
            // The value is combined from template and category by StampsHelper; a null result
            // counts as public, so only an explicit PRIVATE turns the toggle off.
            var visibility = StampsHelper.GetTotalStructSingleValue(field, p => p.Visibility, template, category);
            return visibility == null || visibility.Value == Marker.VisibilityEnum.PUBLIC;
        }

        protected override ToggleInfoSingleField.RefreshData GetViewData()
        {
            // The toggle value is never null here, because IsPublic always returns true or false.
            return new ToggleInfoSingleField.RefreshData
            {
                value = new RefNullable<bool>(IsPublic()),
                isInherited = isInherited,
                caption = UserText.Public,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIMarkerEditBool.RefreshData GetEditData()
        {
            // The dialog preselects the same combined value the view shows, and the base class
            // decides whether none may be chosen.
            return new GUIMarkerEditBool.RefreshData
            {
                caption = UserText.Public,
                toSelect = new RefNullable<bool>(IsPublic()),
                canSelectNone = canSelectNoneOnEdit,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerEditBool.RefreshData editData)
        {
            ge.ShowBoolEditInfo(new BaseGenericDataProvider<GUIMarkerEditBool.RefreshData>(editData));
        }

        protected override void ApplyChanges(RefNullable<bool> editedData)
        {
            // A null result changes nothing; true maps to PUBLIC and false maps to PRIVATE.
            if (editedData != null)
                ChangeTemplate(t => t.Visibility = editedData.Value ? Marker.VisibilityEnum.PUBLIC : Marker.VisibilityEnum.PRIVATE);
        }
    }

    public class StampTemplatePrioritySingleEditableInfo : StampTemplateSingleEditableInfo<MarkerInfoPriority.RefreshData, GUIMarkerEditPriority.RefreshData, RefNullable<Marker.PriorityEnum>>
    {
        public StampTemplatePrioritySingleEditableInfo(MarkerPreset template, MarkerPreset category) : base(template, category, Marker.Field.Priority) { }

        protected override IClearableSetHandler<MarkerInfoPriority.RefreshData> Controller
        {
            get { return ge.priorityFieldController; }
        }

        private RefNullable<Marker.PriorityEnum> GetPriority()
        {
            // The view and the dialog both use this combined value, so an inherited priority
            // appears as the current choice.
            return StampsHelper.GetTotalStructSingleValue(field, p => p.Priority, template, category);
        }

        protected override MarkerInfoPriority.RefreshData GetViewData()
        {
            return new MarkerInfoPriority.RefreshData
            {
                priority = GetPriority(),
                isInherited = isInherited,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIMarkerEditPriority.RefreshData GetEditData()
        {
            return new GUIMarkerEditPriority.RefreshData
            {
                toSelect = GetPriority(),
                canSelectNone = canSelectNoneOnEdit,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerEditPriority.RefreshData editData)
        {
            ge.ShowPriorityEditInfo(new BaseGenericDataProvider<GUIMarkerEditPriority.RefreshData>(editData));
        }

        protected override void ApplyChanges(RefNullable<Marker.PriorityEnum> editedData)
        {
            // A null result leaves the template as it is.
            if (editedData != null)
                ChangeTemplate(t => t.Priority = editedData.Value);
        }
    }

    public class StampTemplateColorSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerInfoStampColor.RefreshData, GUIStampEditColor.RefreshData, RefNullable<ColorTypeEnum>>
    {
        public StampTemplateColorSingleEditableInfo(MarkerPreset template, MarkerPreset category) : base(template, category, Marker.Field.StampColor) { }

        protected override IClearableSetHandler<MarkerInfoStampColor.RefreshData> Controller
        {
            get { return ge.stampColorFieldController; }
        }

        protected override MarkerInfoStampColor.RefreshData GetViewData()
        {
            return new MarkerInfoStampColor.RefreshData
            {
                color = StampsHelper.GetColor(template, category),
                isInherited = isInherited,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIStampEditColor.RefreshData GetEditData()
        {
            return new GUIStampEditColor.RefreshData
            {
                toSelect = StampsHelper.GetColor(template, category),
                canSelectNone = canSelectNoneOnEdit,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIStampEditColor.RefreshData editData)
        {
            ge.ShowStampColorEditInfo(new BaseGenericDataProvider<GUIStampEditColor.RefreshData>(editData));
        }

        protected override void ApplyChanges(RefNullable<ColorTypeEnum> editedData)
        {
            if (editedData != null)
                ChangeTemplate(t => t.StampColor = (int)editedData.Value);
        }
    }

    public class StampTemplateAssigneeSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerInfoCommonField.RefreshData, GUIMarkerSelectUser.RefreshData, UserSelectableData>
    {
        public StampTemplateAssigneeSingleEditableInfo(MarkerPreset template, MarkerPreset category) : base(template, category, Marker.Field.Assigned) { }

        protected override IClearableSetHandler<MarkerInfoCommonField.RefreshData> Controller
        {
            get { return ge.assigneeFieldController; }
        }

        private string GetAssignee()
        {
            // The assignee is an email address, combined from template and category in the same
            // way as the struct-valued fields.
            return StampsHelper.GetTotalClassSingleValue(field, p => p.Assigned, template, category);
        }

        protected override MarkerInfoCommonField.RefreshData GetViewData()
        {
            string email = GetAssignee();
            // An empty or null email shows None; otherwise the email is turned into a user name.
            string text = string.IsNullOrEmpty(email) ? UserText.None : MarkersHelper.GetUserName(email);
            return new MarkerInfoCommonField.RefreshData(GetBaseEditData(), text, MarkerInfoCommonField.Mode.NORMAL, isInherited);
        }

        protected override GUIMarkerSelectUser.RefreshData GetEditData()
        {
            // The choices are the account's team users, with the current combined assignee
            // preselected.
            return new GUIMarkerSelectUser.RefreshData
            {
                users = UserSelectableData.FromTeam(Singleton<AccountController>.Instance.Users),
                selectedEmail = GetAssignee(),
                canSelectNone = canSelectNoneOnEdit,
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerSelectUser.RefreshData editData)
        {
            ge.ShowUserEditInfo(new BaseGenericDataProvider<GUIMarkerSelectUser.RefreshData>(editData));
        }

        protected override void ApplyChanges(UserSelectableData editedData)
        {
            if (editedData != null)
                ChangeTemplate(t => t.Assigned = editedData.Email);
        }
    }

    public class StampTemplateTagsSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerEditInfoListField.RefreshData, GUIMarkerEditTags.RefreshData, List<string>>
    {
        public StampTemplateTagsSingleEditableInfo(MarkerPreset template, MarkerPreset category) : base(template, category, Marker.Field.Tags) { }

        protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller
        {
            get { return ge.infoTagsSingleController; }
        }

        private List<string> OwnTags()
        {
            // Only the template's own tags; a null list is treated as empty.
            return template.Tags ?? new List<string>();
        }

        protected override MarkerEditInfoListField.RefreshData GetViewData()
        {
            // The category's tags fill the inherited list, which is null when there is no
            // category; the list field drops tags repeated within each list.
            return new MarkerEditInfoListField.RefreshData
            {
                mainList = OwnTags(),
                inheritedList = category != null ? category.Tags : null,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIMarkerEditTags.RefreshData GetEditData()
        {
            // Adding new tags needs change operations and the CREATE operation, which is a
            // different right from the preset-management one checked for editing.
            return new GUIMarkerEditTags.RefreshData
            {
                addAccessGranted = GlobalObservers.isChangeOperationsEnabled.Value && MarkersHelper.IsEnabled(Marker.OP.CREATE, null),
                addButtonVisible = true,
                allTags = Singleton<Markers2>.Instance.GetTags(),
                selected = OwnTags(),
                OnReturn = ReturnFromEditHandler
            };
        }

        protected override void OpenEdit(GUIMarkerEditTags.RefreshData editData)
        {
            ge.ShowTagsEditInfo(new BaseGenericDataProvider<GUIMarkerEditTags.RefreshData>(editData));
        }

        protected override void ApplyChanges(List<string> editedData)
        {
            // A null result becomes an empty list, so it clears the template's tags.
            var tags = editedData ?? new List<string>();
            // New tag names are created in the project before the template refers to them.
            Singleton<Markers2>.Instance.CreateTagsInProjectIfAnyNew(tags);
            ChangeTemplate(t => t.Tags = tags);
        }
    }

    public class StampTemplateWatchersSingleEditableInfo : StampTemplateSingleEditableInfo<MarkerEditInfoListField.RefreshData, GUIMarkerEditWatchers.RefreshData, List<UserSelectableData>>
    {
        public StampTemplateWatchersSingleEditableInfo(MarkerPreset template, MarkerPreset category) : base(template, category, Marker.Field.Watchers) { }

        protected override IClearableSetHandler<MarkerEditInfoListField.RefreshData> Controller
        {
            get { return ge.infoWatchersSingleController; }
        }

        private List<string> OwnWatchers()
        {
            return template.Watchers ?? new List<string>();
        }

        protected override MarkerEditInfoListField.RefreshData GetViewData()
        {
            // Both lists hold names or emails from MarkersHelper rather than the raw stored
            // emails.
            return new MarkerEditInfoListField.RefreshData
            {
                mainList = MarkersHelper.GetWatchersNamesOrEmails(OwnWatchers()),
                inheritedList = category != null ? MarkersHelper.GetWatchersNamesOrEmails(category.Watchers) : null,
                baseData = GetBaseEditData()
            };
        }

        protected override GUIMarkerEditWatchers.RefreshData GetEditData()
        {
            var users = UserSelectableData.FromTeam(Singleton<AccountController>.Instance.Users);
            var watchers = UserSelectableData.FromEmails(OwnWatchers());
            // Watchers who are not in the team are appended so the dialog can still show them.
            // Example: team a and b with watchers b and c gives a, b, c, matched by email.
            foreach (var watcher in watchers)
                if (!users.Exists(u => u.Email == watcher.Email))
                    users.Add(watcher);
            // The own watchers are passed as the current selection.
            return new GUIMarkerEditWatchers.RefreshData(users, watchers, ReturnFromEditHandler);
        }

        protected override void OpenEdit(GUIMarkerEditWatchers.RefreshData editData)
        {
            ge.ShowWatchersEditInfo(new BaseGenericDataProvider<GUIMarkerEditWatchers.RefreshData>(editData));
        }

        protected override void ApplyChanges(List<UserSelectableData> editedData)
        {
            // Only emails are stored; a null result clears the watchers.
            var emails = editedData != null ? editedData.ConvertAll(u => u.Email) : new List<string>();
            ChangeTemplate(t => t.Watchers = emails);
        }
    }
}
