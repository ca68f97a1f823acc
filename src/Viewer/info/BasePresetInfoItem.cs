/*
 * Builds the ordered list of info fields shown for a marker preset and passes view binding and
 * accessibility refreshes on to each field. The constructor builds an Id from the preset GUID,
 * plus the parent's GUID when one is given. It then adds fields in display order: an abbreviation
 * field only for node presets, and a duplicate button only when a handler is supplied. Title,
 * public flag, priority, color, assignee, tags and watchers always follow.
 */
using System;
using vim;
using aux;
using System.Collections.Generic;

namespace info
{
    public class BasePresetInfoItem : ISingleEditItem
    {
        public List<ISingleInfoField> infoFields { get; private set; }
        public string Id { get; private set; }

        private Stamps stampsProvider
        {
            get { return LSingleton<Stamps>.Instance; }
        }

        public BasePresetInfoItem(MarkerPreset mainData, MarkerPreset parentData = null, Action duplicateHandler = null)
        {
            // Example: with a parent, Id is "preset" followed by both GUID strings joined with no
            // separator; without a parent only the main GUID is appended.
            Id = "preset";
            Id += mainData.GUID.ToString();
            if (parentData != null)
            {
                Id += parentData.GUID.ToString();
            }
            infoFields = new List<ISingleInfoField>();
            
            if (mainData.node_role == MarkerPreset.NodeRole.NODE_PRESET)
            {
                AddInfo(new StampTemplateAbrSingleEditableInfo(mainData, parentData, stampsProvider));
            }
            if (duplicateHandler != null)
            {
                AddInfo(new DuplicateTemplateInfo(duplicateHandler));
            }
            // The title field gets, as its second argument, whether this preset is a template
            // node.
            AddInfo(new StampTemplateTitleSingleEditableInfo(mainData, mainData.node_role == MarkerPreset.NodeRole.NODE_TEMPLATE));
            AddInfo(new StampTemplateIsPublicSingleInfo(mainData, parentData));
            AddInfo(new StampTemplatePrioritySingleEditableInfo(mainData, parentData));
            AddInfo(new StampTemplateColorSingleEditableInfo(mainData, parentData));
            AddInfo(new StampTemplateAssigneeSingleEditableInfo(mainData, parentData));
            AddInfo(new StampTemplateTagsSingleEditableInfo(mainData, parentData));
            AddInfo(new StampTemplateWatchersSingleEditableInfo(mainData, parentData));
        }

        void AddInfo(ISingleInfoField info)
        {
            infoFields.Add(info);
        }

        /// <summary>
        /// Fields are bound in list order, which is the order they were added in the constructor.
        /// </summary>
        public void View(MarkerInfoGuiElements ge)
        {
            foreach (ISingleInfoField singleInfo in infoFields)
            {
                singleInfo.View(ge);
            }
        }

        /// <summary>
        /// For fields built on GenericBaseInfo this rebuilds their view data and raises their
        /// data-changed event, so bound controllers redraw with the current access state.
        /// </summary>
        public void RefreshFieldsAccessibility()
        {
            foreach (ISingleInfoField singleInfo in infoFields)
            {
                singleInfo.RefreshAccessibility();
            }
        }
    }
}
