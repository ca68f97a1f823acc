/*
 * Runs a radio group over a fixed list of item views assigned in the inspector. Awake turns each
 * non-null element into an id/title model in the base class's models list and passes the view to
 * the base Initialize, then can rewrite sibling indexes to list positions. Repaint only writes the
 * selected flag of each element by comparing its id with SelectedItemId; RadioGroupItem5
 * subscribes to that flag to request its own repaint. Clicks go through OnActionHandler, which can
 * select the clicked item before the base handler runs.
 */
namespace ui5
{
    using System.Collections.Generic;
    using UnityEngine;

    public sealed class RadioGroup5 : RadioGroupBase5
    {
        [SerializeField]
        private List<RadioGroupItem5> elements;

        [SerializeField]
        private bool doesSelectItemOnClick;

        /// <summary>
        /// Immutable id and title pair, so the fixed elements reach the base class through the same
        /// IUnique and INamed interfaces that DynamicRadioGroup5 reads ids and titles from.
        /// </summary>
        private sealed class ItemModel : IUnique<ulong>, INamed
        {
            public ulong Id { get; private set; }

            public string Title { get; private set; }

            public ItemModel(ulong id, string title)
            {
                this.Id = id;
                this.Title = title;
            }
        }

        [SerializeField]
        private bool reassignSiblingIndexesInAwake = true;

        protected override void Awake()
        {
            base.Awake();

            foreach (var element in this.elements)
            {
                if (element == null)
                {
                    continue;
                }

                // Only text items carry a title; other elements get an empty string. The id is
                // copied now, so a later change to an element's Id does not reach its model.
                var title = element is RadioGroupTextItem5 ? (element as RadioGroupTextItem5).Title : string.Empty;
                var model = new ItemModel(element.Id, title);
                this.models.Add(model);
                this.Initialize(element);
            }

            // Rearrage uses the list index, including skipped null slots, so indexes can have
            // gaps: elements [A, null, B] give A = 0 and B = 2.
            if (this.reassignSiblingIndexesInAwake)
            {
                this.Rearrage();
            }
        }

        // поиск элемента по идентификатору
        public RadioGroupItem5 GetView(ulong id)
        {

          if (this.elements == null || this.elements.Count == 0)
          {
              return null;
          }

          // Like Awake and Repaint, this loop skips null entries.
          foreach (var element in this.elements)
          {
              // If ids repeat, the first matching element in list order is returned.
              if (element != null && element.Id == id)
              {
                  return element;
              }
          }

          return null;
        }

        protected override void OnActionHandler(RadioGroupItem5 view)
        {
            // The selection changes before the base handler runs, so that handler already sees the
            // new SelectedItemId.
            if (this.doesSelectItemOnClick)
            {
                this.SelectedItemId = view.Id;
            }

            base.OnActionHandler(view);
        }

        private void Rearrage()
        {
            for (int i = 0; i < this.elements.Count; i++)
            {
              // присвоение порядка сортировки элемента
                if (this.elements[i] == null)
                {
                    continue;
                }

                this.elements[i].SiblingIndex.Value = i;
            }
        }

        protected override void Repaint()
        {
            if (!UIHelper.IsVisible(this.Holder))
            {
            // закрыт вывод
                return;
            }

            foreach (var element in this.elements)
            {
              if (element == null)
                {
                  continue;
                }
                // Only the flag is set here; elements that share an id would all be marked
                // selected.
                element.IsSelected.Value = element.Id == this.SelectedItemId;
            }
        }
    }
}
