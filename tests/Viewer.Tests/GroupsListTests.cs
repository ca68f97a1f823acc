/*
 * Checks how GroupsListGeneric lays out grouped rows. Row serves both as a data row and as the
 * caption row the list builds through its factory, and Builder only keeps the element holder the
 * list links to it. Each test sets groups with an order key and a caption, then adds rows. It
 * reads every displayed element back through that holder and expects each caption directly above
 * its group's rows.
 */
using System.Linq;
using ui.groups_list;
using ui6;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    public class GroupsListTests
    {
        private class Row : IDelimeterInGroup, IToggleablePresenterInGroup
        {
            public string name;
            public string groupId { get; set; }
            /// <summary>
            /// A row's key within its group is its name, so b1 comes before b2.
            /// </summary>
            public string orderInGroup => name;
            public bool isFiltered { get; set; }
            public bool IsViewExist => false;
            public float height => 20f;
            public bool IsToggled => false;
            public bool IsSelected => false;
            public void Create(Transform parent) { }
            public void SetPosition(float x, float y) { }
            public void Release() { }
            public void Toggle(bool state) { }
            public void Select(bool state) { }
            /// <summary>
            /// A caption row is refreshed with its group's caption, so group B shows as [B]. The
            /// brackets tell captions apart from data rows in the assertions.
            /// </summary>
            public void Refresh(string visibleCaption) { name = "[" + visibleCaption + "]"; }
        }

        private class Builder : IListBuilder
        {
            public IElementsHolderCustom rows;
            public bool IsActive { get; set; }
            /// <summary>
            /// This is the only hook the tests use: the list hands over its displayed elements
            /// here, and they are read back as builder.rows.
            /// </summary>
            public void LinkList(IElementsHolderCustom elementsHolderCustom) { rows = elementsHolderCustom; }
            public void SetDirty() { }
            public void ScrollToTop() { }
            public void FocusOnElem(IDrawableCustomHeight elem, float time = 0f, bool forceFocusOnTop = false, bool tryExecuteThisFrame = false, bool centerOnElement = false) { }
        }

        [Fact]
        public void AGroupAddedLaterGetsItsCaptionAboveItsFirstRow()
        {
            // As the watchers and tags pickers fill their grouped lists: one group, then another.
            var builder = new Builder();
            var list = new GroupsListGeneric<Row>(builder, () => new Row());
            list.SetGroup("a", new Group("1", "A"));
            list.SetGroup("b", new Group("2", "B"));
            list.AddRange(new[] { new Row { name = "a1", groupId = "a" } });
            list.AddRange(new[] { new Row { name = "b1", groupId = "b" }, new Row { name = "b2", groupId = "b" } });

            // Each element is a wrapper whose commonPart property holds the Row, caption or data,
            // and that Row's name is compared.
            var shown = Enumerable.Range(0, builder.rows.Count)
                .Select(i => builder.rows.Get(i))
                .Select(w => ((Row)w.GetType().GetProperty("commonPart").GetValue(w)).name);
            Assert.Equal(new[] { "[A]", "a1", "[B]", "b1", "b2" }, shown);
        }

        [Fact]
        public void AGroupWhoseOrderStartsWithAnothersStaysBelowThatGroupsRows()
        {
            var builder = new Builder();
            var list = new GroupsListGeneric<Row>(builder, () => new Row());
            list.SetGroup("a", new Group("1", "A"));
            // Order key 10 starts with group A's key 1, yet the expected layout still puts all of
            // A, caption and rows, before B's caption.
            list.SetGroup("b", new Group("10", "B"));
            list.AddRange(new[] { new Row { name = "a1", groupId = "a" }, new Row { name = "b1", groupId = "b" } });

            var shown = Enumerable.Range(0, builder.rows.Count)
                .Select(i => builder.rows.Get(i))
                .Select(w => ((Row)w.GetType().GetProperty("commonPart").GetValue(w)).name);
            Assert.Equal(new[] { "[A]", "a1", "[B]", "b1" }, shown);
        }
    }
}
