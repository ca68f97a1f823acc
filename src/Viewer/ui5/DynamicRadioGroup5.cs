namespace ui5
{
    using System;
    using System.Collections.Generic;
    using aux;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// Scrollable single-choice list that keeps views only for rows inside the visible window plus
    /// a margin; rows outside it are recycled after each repaint.
    /// </summary>
    public sealed class DynamicRadioGroup5 : RadioGroupBase5
    {
        [SerializeField]
        private RadioGroupItem5 itemViewPrefab;

        [SerializeField]
        private ScrollRect scrollView;

        [SerializeField]
        private float elemHeight = 30;

        [SerializeField]
        private float spaceBetweenElements = 9;

        [SerializeField]
        private float baseHolderHeight = 63;

        [SerializeField]
        private int maxElementsCount = 5;

        private float scrollCurrentTime;

        private const float heightGap = 100;

        private float heightCache = 0;

        private float updateInterval = 0.2f;

        private float lastUpdatePosition = -1;

        /// <summary>
        /// Maps a model id to its live view. An id has at most one entry, so Spawn reuses the view
        /// instead of adding a duplicate key.
        /// </summary>
        private Dictionary<ulong, RadioGroupItem5> model2viewCache = new Dictionary<ulong, RadioGroupItem5>();

        public event Func<IUnique<ulong>, bool> IsNodeFiltered;

        public IList<IUnique<ulong>> Models
        {
            get
            {
                return this.models;
            }
            // Assigning the same list instance is a no-op; a new list drops every view, scrolls to
            // the top and asks for a repaint on the next LateUpdate.
            set
            {
                if (this.models == value)
                {
                    return;
                }

                this.models = value;
                this.ResetView();
                this.FireRepaintRequest();
            }
        }

        private RectTransform ContentHolder
        {
            // рабочая область для элементов списка, прокручиваемая
            get
            {
                return this.scrollView.content;
            }
        }

        private RectTransform Viewport
        {
            // видимая часть из рабочей области элементов списка
            get
            {
                return this.scrollView.viewport;
            }
        }

        private float ViewHeight
        {
            // текущая высота видимой области элементов списка, относительно нее будет браться рабочая область для добавления элемента в список
            get
            {
                return this.Viewport.rect.height;
            }
        }

        private float TopOffset
        {
        // текущая прокрутка рабочей области, текущий отступ за верхнюю границу
            get
            {
                return UIHelper.TopOffset(this.scrollView, this.Viewport);
            }

            set
            {
                if (Mathf.Approximately(this.TopOffset, value))
                {
                    return;
                }

                UIHelper.SetTopOffset(this.scrollView, this.Viewport, value);
            }
        }

        // поиск элементов списка по идентификатору
        public RadioGroupItem5 GetView(ulong id)
        {
            RadioGroupItem5 target;
            if (this.model2viewCache.TryGetValue(id, out target))
            {
            // если элемент списка присутствует в словаре, то возвращаем его
                return target;
            }

            return null;
        }

        /// <summary>
        /// Returns the existing view for the id or builds and registers a new one. Either way the
        /// disposer reparents it into the container on exit; null results are left alone.
        /// </summary>
        private RadioGroupItem5 Spawn(ulong id, Transform container)
        {
            // при вызове функции сначала будет произведен поиск элемента в рабочей области элементов списка
            RadioGroupItem5 view = this.GetView(id);

            using (new ActionDisposer(() =>
            {

                if (view == null)
                {
                // если элемент отсутствует, то функция ничего не будет делать
                    return;
                }

                view.transform.SetParent(container, false);
            })
            )

            {
                if (view != null)
                {
                    return view;
                }
// создаем в рабочей области новый элемент
                view = this.Build();
                if (view == null)
                {
// если не удалось создать в рабочей области элемента списка, то ничего не будет делать
                    return null;
                }

            // если создано, то закидываем его идентификатор в словарь
                view.Id = id;
                // Initialize must run only once per view, on creation, because it subscribes
                // OnActionHandler to the item's OnAction.
                this.model2viewCache.Add(id, view);
                this.Initialize(view);
                return view;
            }
        }

        private RadioGroupItem5 Build()
        {
            return this.itemViewPrefab.Spawn();
        }

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void Start()
        {
            base.Start();
        }

        protected override void LateUpdate()
        {
            if (!UIHelper.IsVisible(this.Holder))
            {
                return;
            }

            // Scroll movement is sampled by WasScrollChanged, so a repaint happens either on
            // request or when the scroll position moved since the last sample.
            var scrollStatus = this.WasScrollChanged(Time.deltaTime);

            this.doesNeedRepaint |= scrollStatus != ScrollChangingDirectionEnum.None;
            if (this.doesNeedRepaint)
            {
                this.Repaint();
                this.doesNeedRepaint = false;
            }
        }

        private enum ScrollChangingDirectionEnum
        {
            None,
            Up,
            Down
        }

// при плавной прокрутке проверка срабатывает через каждые 0.2 секунды

        private ScrollChangingDirectionEnum WasScrollChanged(float delta)
        {
// проверка направления прокрутки списка
            this.scrollCurrentTime -= delta;
            if (this.scrollCurrentTime > 0)
            {
// если таймер еще не вышел, то ничего не показываем направления
                return ScrollChangingDirectionEnum.None;
            }

            this.scrollCurrentTime = this.updateInterval;

            var top = this.scrollView.verticalNormalizedPosition;
            var offset = this.lastUpdatePosition - top;
            if (Mathf.Approximately(offset, 0))
            {
                return ScrollChangingDirectionEnum.None;
            }

            // Elastic scrolling can push the normalized position outside 0..1; it is clamped
            // before being stored as the new reference.
            this.scrollView.verticalNormalizedPosition = Mathf.Clamp01(top);
            this.lastUpdatePosition = this.scrollView.verticalNormalizedPosition;

            var direction = this.scrollView.verticalScrollbar.direction;
            return offset < 0 && direction == Scrollbar.Direction.BottomToTop ? ScrollChangingDirectionEnum.Down : ScrollChangingDirectionEnum.Up;
        }

        // функция перерисовки элементов и размера рабочей области(не видны- удаляем, видны-то размещаем со смещением чтобы оставалась хотябы часть следующего невидимого элемента)
        protected override void Repaint()
        {
            if (!UIHelper.IsVisible(this.Holder))
            {
            // если рабочая область сама списка со скроллом не видна, то ее не перерисовывает
                return;
            }

        // функция перерисовки элементов и размера рабочей области
            float height = this.RepaintNodes();

        // назначаем контенту высоту рабочей области и подгоняем размер списка
            this.RefreshLayout(height);
            this.ReleaseObsoleteNodes();
        }

        /// <summary>
        /// The drawn window extends heightGap (100) above the current scroll offset and heightGap
        /// below the viewport bottom. Example: offset 200, viewport 300 gives a window of 100..600.
        /// </summary>
        private float RepaintNodes()
        {
// смещение начала контента элементов списка под смещение вывода элементов списка, взятое из параметра верхнего отступа
            float minY = this.TopOffset;

// одно из значений формирования высоты окна отображения элементов списка
            float topInc = heightGap;

// завершение формирования высоты окна отображения элементов списка
            float height = this.ViewHeight + heightGap;

            float maxY = minY + height;
            minY -= topInc;
            return this.RepaintNodes(minY, maxY);
        }

// минимальное(смещение контента выбранного, который хотим вывести) и максимальное(высота видимого элемента окна контента + рядом последующий невидимый) значения по вертикали вывода элементов
        private float RepaintNodes(float minY, float maxY)
        {
            float y = 0;
            // Starts at 1 and is incremented before the first row is drawn, so visible rows get
            // sibling indexes from 2 upward.
            int siblingIndex = 1;

            if (this.models != null)
            {
                foreach (IUnique<ulong> model in this.models) // берем каждый элемент списка
                {
                    y = this.RepaintNode(model, y, minY, maxY, ref siblingIndex);
                }
            }

            // The content height never shrinks while rows exist, which avoids jumps as rows are
            // recycled; it falls to 0 only when no row was laid out. Example: 3 rows of 30 with
            // gap 9 gives y = 117, so the height is 126.
            this.heightCache = y > 0 ? Mathf.Max(y + this.spaceBetweenElements, this.heightCache) : 0;
        // высота окна контента
            return this.heightCache;
        }

// выведение на показ самого элемента
        private float RepaintNode(IUnique<ulong> model, float y, float minY, float maxY, ref int siblingIndex)
        {
            // Filtered rows take no vertical space and do not consume a sibling index.
            if (this.IsNodeFiltered != null && this.IsNodeFiltered(model))
            {
            // пропускаем элементы отфильтрованные в ихней переменной через соотв. событие
                return y;
            }

// увеличиваем порядок следования элемента на 1 при каждом разе и назначаем новое значение в параметры порядка
            siblingIndex++;

// значение размещения на сцене
            float currY = this.spaceBetweenElements + y;

// смещение по координатам
            float maxCurrY = currY + this.elemHeight;
            // Rows outside the window still advance y, so later rows keep their absolute position
            // and the total height stays correct.
            if (maxCurrY < minY || currY > maxY)
            {
// если не попадет в смещение контента, то не обрабатывает(обработает при сдвигании вниз при появлении в рамках смещения минимального и максимального) элемент
                return maxCurrY;
            }

// перерисовка параметров элемента
            this.RepaintNode(model, currY, siblingIndex);

            y = maxCurrY;
            return y; // максимальное значение
        }
// 2-й этап выведения на показ элементов
        private void RepaintNode(IUnique<ulong> model, float y, int siblingIndex)
        {
            RadioGroupItem5 target = this.Spawn(model.Id, this.ContentHolder);
            if (target == null)
            {
            // если элемент не был получен, то не обрабатываем выведение элемента
                return;
            }

// проверка если элемент выделен на сцене- то внедряем бинарное значение true, иначе- показ значения false на сцене
            bool isSelected = model.Id == this.SelectedItemId;
// назначаем параметры показа элемента контента
            target.IsSelected.Value = isSelected;
            target.SiblingIndex.Value = siblingIndex;
            target.Id = model.Id;
            // RepaintImpl stamps WasRenderedInFrame; ReleaseObsoleteNodes relies on this mark to
            // keep the view.
            target.RepaintImpl(siblingIndex, isSelected);

            var container = target.transform as RectTransform;
            var pos = container.anchoredPosition;
            // Rows are laid out downward from the top of the content, so y is negated.
            pos.y = -y;
// смещение на сцене элемента и размещение в контенте
            container.anchoredPosition = pos;

            var radioGroupItem = model as INamed;
            string title = radioGroupItem != null ? radioGroupItem.Title : string.Empty;
            var textItem = target as RadioGroupTextItem5;
            if (textItem != null)
            {
                textItem.Title = title;
            }

            target.name = string.Format("{0}.{1} | {2}", siblingIndex, title, model.Id); // переименование каждого элемента по образцу "1.Content 5 | 27270794913123036"
        }

        private void RefreshLayout(float height)
        {
            // обновление выравнивания областей и их размера
            this.ContentHolder.sizeDelta = new Vector2(this.ContentHolder.sizeDelta.x, height);
            // If the content became shorter than the current scroll offset, scroll back so the
            // last page fills the viewport, then repaint with the new offset.
            if (this.ContentHolder.sizeDelta.y < this.TopOffset)
            {
                this.TopOffset = height - this.ViewHeight;
                this.FireRepaintRequest();
            }

            height += this.baseHolderHeight;

            // The holder is clamped between one row and maxElementsCount rows plus the fixed base
            // height. Defaults: min 63+9+30+9 = 111, max 63+150+54 = 267.
            var minHeight = this.baseHolderHeight +
                            this.spaceBetweenElements +
                            this.elemHeight +
                            this.spaceBetweenElements;

            var maxHeight = this.baseHolderHeight +
                            this.elemHeight * this.maxElementsCount +
                            this.spaceBetweenElements * (this.maxElementsCount + 1);

            height = Mathf.Max(height, minHeight);
            height = Mathf.Min(height, maxHeight);

            var holder = this.transform as RectTransform;

            var sizeD = holder.sizeDelta;
            sizeD.y = height;
            holder.sizeDelta = sizeD;
        }

        private void ReleaseNodes()
        {
            foreach (var radioGroupItem5 in this.model2viewCache)
            {
                var uiWidget = radioGroupItem5.Value;
                uiWidget.Release();
                uiWidget.Recycle(true);
            }

            this.model2viewCache.Clear();
            this.heightCache = 0;
        }

        private List<KeyValuePair<ulong, RadioGroupItem5>> _obsoleteNodesCache = new List<KeyValuePair<ulong, RadioGroupItem5>>();

        /// <summary>
        /// Any cached view that was not repainted in the current rendered frame is outside the
        /// window and gets recycled. Candidates are collected first because the dictionary cannot
        /// be modified while it is being enumerated.
        /// </summary>
        private void ReleaseObsoleteNodes()
        {
            foreach (var uiWidget in this.model2viewCache)
            {
                var radioGroupItem = uiWidget.Value;
                if (radioGroupItem.WasRenderedInFrame < Time.renderedFrameCount)
                {
                    this._obsoleteNodesCache.Add(uiWidget);
                }
            }

            if (this._obsoleteNodesCache.Count > 0)
            {
                foreach (var obsoleteNode in this._obsoleteNodesCache)
                {
                    obsoleteNode.Value.Release();
                    obsoleteNode.Value.Recycle(true);
                    this.model2viewCache.Remove(obsoleteNode.Key);
                }

                this._obsoleteNodesCache.Clear();
            }
        }

        public void ResetView()
        {
            this.ReleaseNodes();
            this.TopOffset = 0;
            this.heightCache = 0;
        }

        public class NodeSearchRequest : SearchRequest5<IUnique<ulong>>
        {
            public NodeSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0)
                : base(view, orderId, true)
            {
            }

            public override bool MatchFilter(IUnique<ulong> item)
            {
                if (!IsActive)
                {
                    return true;
                }

                var radioGroupItem = item as INamed;
                // Matches only named models. The title is lowercased, so StringRequest needs to be
                // lowercase to match.
                return radioGroupItem != null && radioGroupItem.Title.ToLower().Contains(StringRequest);
            }
        }
    }
}
