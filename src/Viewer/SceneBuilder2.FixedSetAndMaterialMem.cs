/*
 * Provides three nested helpers of the scene builder: a red-black tree set, a material wrapper and
 * a mesh wrapper. The tree set removes items top-down in one pass and walks its items in order
 * with a reusable stack-based enumerator. MaterialMem and MeshMem count their uses and go through
 * PreCreate, Use, Load and Update in that order, as their LoadAndCreate methods do. MaterialMem
 * shares its texture entries with the builder's texture list. It chooses a shader when it first
 * builds its Unity material, detaches textures when its use count reaches zero and binds them
 * again on the next Update. MeshMem estimates a LOD's memory in bytes and adds buffer sizes to a
 * builder-wide total under a lock.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections.Generic;
using System.Collections;
using amazon.lib;
using ralveto;
using Object = UnityEngine.Object;

public sealed partial class SceneBuilder2 : SceneBuilder {

    internal partial class FixedSet<T> {

        /// <summary>
        /// Tree node with a colour bit and two child links but no parent link, so the balancing and
        /// removal code passes ancestors along explicitly; the one-argument constructor makes every
        /// new node red.
        /// </summary>
        internal class Node {
            public bool IsRed;

            public T Item;

            public Node Left;

            public Node Right;

            public Node(T item) {
                IsRed = true;
                Item = item;
            }

            public Node(T item, bool isRed) {
                IsRed = isRed;
                Item = item;
            }
        }

        /// <summary>
        /// A node whose two children are both red forms a 4-node in the 2-3-4 view of the tree;
        /// node must be non-null, but its children may be null because IsRed treats null as not
        /// red.
        /// </summary>
        private static bool Is4Node(Node node) {
            return IsRed(node.Left) && IsRed(node.Right);
        }

        /// <summary>
        /// Unlike IsNullOrBlack below, a null child does not count as black here.
        /// </summary>
        private static bool IsBlack(Node node) {
            return node != null && !node.IsRed;
        }

        private static bool IsNullOrBlack(Node node) {
            return node == null || !node.IsRed;
        }

        private static bool IsRed(Node node) {
            return node != null && node.IsRed;
        }

        /// <summary>
        /// Colour flip that joins parent and two 2-node children into one 4-node, the reverse of
        /// Split4Node; all three nodes must be non-null.
        /// </summary>
        private static void Merge2Nodes(Node parent, Node child1, Node child2) {
            parent.IsRed = false;
            child1.IsRed = true;
            child2.IsRed = true;
        }

        /// <summary>
        /// Pushes the redness of a 4-node up into node; if node's own parent is red, the caller
        /// then has two reds in a row to rebalance.
        /// </summary>
        private static void Split4Node(Node node) {
            node.IsRed = true;
            node.Left.IsRed = false;
            node.Right.IsRed = false;
        }

        /// <summary>
        /// Repairs a red current under a red parent below grandParent: when both lean the same way
        /// one rotation is enough; a zig-zag needs a double rotation that lifts current to the top
        /// of the subtree, so the parent reference is moved to greatGrandParent. Example: parent is
        /// grandParent.Left and current is parent.Right, so RotateLeftRight puts current on top
        /// with parent as its left and grandParent as its right child. The new top turns black and
        /// the old grandParent turns red.
        /// </summary>
        private void InsertionBalance(Node current, ref Node parent, Node grandParent, Node greatGrandParent) {
            Node node;
            bool parentIsOnRight = grandParent.Right == parent;
            bool currentIsOnRight = parent.Right == current;
            if (parentIsOnRight == currentIsOnRight) {
                node = currentIsOnRight ? RotateLeft(grandParent) : RotateRight(grandParent);
            }
            else {
                node = currentIsOnRight ? RotateLeftRight(grandParent) : RotateRightLeft(grandParent);
                parent = greatGrandParent;
            }
            grandParent.IsRed = true;
            node.IsRed = false;
            ReplaceChildOfNodeOrRoot(greatGrandParent, grandParent, node);
        }

        /// <summary>
        /// The right child becomes the subtree root and node becomes its left child; right.Left
        /// moves over to node.Right, which keeps the order. Colours and the link from node's parent
        /// are left alone, so callers relink the returned node themselves.
        /// </summary>
        private static Node RotateLeft(Node node) {
            Node right = node.Right;
            node.Right = right.Left;
            right.Left = node;
            return right;
        }

        /// <summary>
        /// Double rotation that lifts node.Left.Right to the top, with left as its left child and
        /// node as its right child; the lifted node's left subtree goes to left.Right and its right
        /// subtree to node.Left. node.Left and node.Left.Right must exist.
        /// </summary>
        private static Node RotateLeftRight(Node node) {
            Node left = node.Left;
            Node right = left.Right;
            node.Left = right.Right;
            right.Right = node;
            left.Right = right.Left;
            right.Left = left;
            return right;
        }

        /// <summary>
        /// Mirror of RotateLeft: the left child rises and its right subtree moves over to
        /// node.Left.
        /// </summary>
        private static Node RotateRight(Node node) {
            Node left = node.Left;
            node.Left = left.Right;
            left.Right = node;
            return left;
        }

        /// <summary>
        /// Mirror of RotateLeftRight: node.Right.Left rises, with node on its left and right on its
        /// right.
        /// </summary>
        private static Node RotateRightLeft(Node node) {
            Node right = node.Right;
            Node left = right.Left;
            node.Right = left.Left;
            left.Left = node;
            right.Left = left.Right;
            left.Right = right;
            return left;
        }

        /// <summary>
        /// remove calls this only when Is2Node(sibling) is false, so if sibling.Left is not red
        /// then sibling.Right must be. A red left child of a right-hand sibling is an inner
        /// grandchild and needs a double rotation; a red left child of a left-hand sibling is outer
        /// and needs one right rotation. The two cases at the end mirror these.
        /// </summary>
        private static TreeRotation RotationNeeded(Node parent, Node current, Node sibling) {
            if (IsRed(sibling.Left)) {
                return parent.Left == current ? TreeRotation.RightLeftRotation : TreeRotation.RightRotation;
            }
            return parent.Left != current ? TreeRotation.LeftRightRotation : TreeRotation.LeftRotation;
        }

        /// <summary>
        /// A null parent means child was the root, so the root field takes newChild; otherwise
        /// child is matched by reference against parent.Left and any other case writes
        /// parent.Right.
        /// </summary>
        private void ReplaceChildOfNodeOrRoot(Node parent, Node child, Node newChild) {
            if (parent == null) {
                root = newChild;
                return;
            }
            if (parent.Left == child) {
                parent.Left = newChild;
                return;
            }
            parent.Right = newChild;
        }

        /// <summary>
        /// Puts successor in match's place. Successor is the last node of remove's descent: the
        /// leftmost node of match's right subtree, or match itself when match had no right child,
        /// in which case match.Left moves up instead. A successor that is not match.Right hands its
        /// right child (blackened) to parentOfSuccessor.Left and adopts match.Right. In either case
        /// it adopts match.Left and takes match's colour.
        /// </summary>
        private void ReplaceNode(Node match, Node parentOfMatch, Node successor, Node parentOfSuccessor) {
            if (successor == match) {
                successor = match.Left;
            }
            else {
                if (successor.Right != null) {
                    successor.Right.IsRed = false;
                }
                if (parentOfSuccessor != match) {
                    parentOfSuccessor.Left = successor.Right;
                    successor.Right = match.Right;
                }
                successor.Left = match.Left;
            }
            if (successor != null) {
                successor.IsRed = match.IsRed;
            }
            ReplaceChildOfNodeOrRoot(parentOfMatch, match, successor);
        }

        /// <summary>
        /// parent must be non-null; node is compared by reference with parent.Left, and any other
        /// node gets parent.Left back.
        /// </summary>
        private static Node GetSibling(Node node, Node parent) {
            if (parent.Left == node) {
                return parent.Right;
            }
            return parent.Left;
        }

        /// <summary>
        /// Top-down removal in a single pass: each 2-node met on the way down is first widened by
        /// borrowing from its sibling or merging with it, so the node finally spliced out is never
        /// a lone black node and nothing is repaired going back up. Once the item is found, the
        /// descent goes on to its in-order successor. Returns false for an empty tree or a missing
        /// item.
        /// </summary>
        private bool remove(T item) {
            if (root == null) {
                return false;
            }
            Node node = root;
            Node parent = null;
            Node grandParent = null;
            Node match = null;
            Node parentOfMatch = null;
            bool found = false;
            while (node != null) {
                if (Is2Node(node)) {
                    // A 2-node root is reddened for the descent; the root is set black again after
                    // the loop.
                    if (parent == null) {
                        node.IsRed = true;
                    }
                    else {
                        Node sibling = GetSibling(node, parent);
                        // A red sibling means the parent belongs to a 3-node that leans the wrong
                        // way. Rotating parent toward node makes the sibling the new grandparent
                        // and gives node a black sibling, so the cases below apply. The rotation
                        // returns the old sibling, which is why sibling is what gets relinked on
                        // the next lines.
                        if (sibling.IsRed) {
                            if (parent.Right == sibling) {
                                RotateLeft(parent);
                            }
                            else {
                                RotateRight(parent);
                            }
                            parent.IsRed = true;
                            sibling.IsRed = false;
                            ReplaceChildOfNodeOrRoot(grandParent, parent, sibling);
                            grandParent = sibling;
                            // match's parent has to follow rotations above it, since ReplaceNode
                            // later relinks match through parentOfMatch.
                            if (parent == match) {
                                parentOfMatch = sibling;
                            }
                            // After the rotation the new sibling is the old sibling's inner child.
                            sibling = parent.Left == node ? parent.Right : parent.Left;
                        }
                        // Node and sibling are both 2-nodes, so the parent, kept red by the steps
                        // above, gives them a key through a colour flip.
                        if (Is2Node(sibling)) {
                            Merge2Nodes(parent, node, sibling);
                        }
                        else {
                            // The sibling has a spare key, so a rotation moves one over to node's
                            // side; newParent takes the parent's old colour, the parent turns
                            // black and node turns red, so node is no longer a 2-node.
                            TreeRotation treeRotation = RotationNeeded(parent, node, sibling);
                            Node newParent = null;
                            switch (treeRotation) {
                                case TreeRotation.RightRotation: {
                                        // With a single rotation the sibling's red outer child
                                        // stays its child, and it turns black once the sibling
                                        // moves up into the parent's slot.
                                        sibling.Left.IsRed = false;
                                        newParent = RotateRight(parent);
                                        break;
                                    }
                                case TreeRotation.LeftRotation: {
                                        sibling.Right.IsRed = false;
                                        newParent = RotateLeft(parent);
                                        break;
                                    }
                                case TreeRotation.RightLeftRotation: {
                                        newParent = RotateRightLeft(parent);
                                        break;
                                    }
                                case TreeRotation.LeftRightRotation: {
                                        newParent = RotateLeftRight(parent);
                                        break;
                                    }
                            }
                            newParent.IsRed = parent.IsRed;
                            parent.IsRed = false;
                            node.IsRed = true;
                            ReplaceChildOfNodeOrRoot(grandParent, parent, newParent);
                            if (parent == match) {
                                parentOfMatch = newParent;
                            }
                            grandParent = newParent;
                        }
                    }
                }
                // After the match is found the order is pinned to -1: from the match the descent
                // takes one right step, then follows left links down to the successor without
                // comparing again.
                int order = (found ? -1 : comparer.Compare(item, node.Item));
                if (order == 0) {
                    found = true;
                    match = node;
                    parentOfMatch = parent;
                }
                // When the loop ends, parent holds the last node reached (the successor, or the
                // match itself) and grandParent holds that node's parent, which is what
                // ReplaceNode expects.
                grandParent = parent;
                parent = node;
                if (order < 0) {
                    node = node.Left;
                }
                else {
                    node = node.Right;
                }
            }
            if (match != null) {
                ReplaceNode(match, parentOfMatch, parent, grandParent);
                // match goes to freeNode only after it has been unlinked from the tree.
                freeNode(match);
            }
            if (root != null) {
                // The root may have been reddened by a merge or by the root case above, and it is
                // blackened here.
                root.IsRed = false;
            }
            return found;
        }

        /// <summary>
        /// Counts the bits of value, that is floor(log2(value)) + 1 for positive input and 0 for
        /// zero or negative input; for example 7 gives 3 and 8 gives 4.
        /// </summary>
        private static int log2(int value) {
            int count = 0;
            while (value > 0) {
                count++;
                value >>= 1;
            }
            return count;
        }

        /// <summary>
        /// Resets and returns the shared enumerator field. Each copy of this struct holds the same
        /// Stack object, so only one enumeration may run at a time: a new call clears the stack an
        /// earlier copy is still reading.
        /// </summary>
        public Enumerator GetEnumerator() {
            enumerator.Reset();
            return enumerator;
        }

        /// <summary>
        /// In-order walk that keeps the pending left spine on a stack instead of recursing.
        /// </summary>
        public struct Enumerator : IEnumerator<T>, IEnumerator, IDisposable {
            private FixedSet<T> tree;

            private Stack<Node> stack;

            private Node current;

            internal Enumerator(FixedSet<T> set, int setSize) {
                this.tree = set;
                // Sized from the red-black height bound of 2·log2(n+1); for setSize 6, log2(7) is
                // 3, giving capacity 6. Push still grows the array if a deeper path shows up.
                this.stack = new Stack<Node>(2 * FixedSet<T>.log2(setSize + 1));
                this.current = null;
                this.Intialize();
            }

            /// <summary>
            /// Pushes the root and each left descendant, so the smallest item is on top of the
            /// stack.
            /// </summary>
            private void Intialize() {
                this.current = null;
                for (Node i = this.tree.root; i != null; i = i.Left) {
                    this.stack.Push(i);
                }
            }

            /// <summary>
            /// Pops the next item, then pushes the left spine of its right subtree so that the
            /// following pop is its in-order successor. Example with root 10, left 5 and right 15:
            /// the stack starts as [10, 5]; 5 pops, then 10 pops and pushes 15, then 15 pops, and
            /// the empty stack returns false.
            /// </summary>
            public bool MoveNext() {
                if (this.stack.Count == 0) {
                    this.current = null;
                    return false;
                }
                this.current = this.stack.Pop();
                for (Node i = this.current.Right; i != null; i = i.Left) {
                    this.stack.Push(i);
                }
                return true;
            }

            public T Current {
                // Before the first MoveNext and after the end, current is null and default(T)
                // comes back.
                get {
                    if (this.current != null) {
                        return this.current.Item;
                    }
                    return default(T);
                }
            }

            object System.Collections.IEnumerator.Current {
                get { return this.current.Item; }
            }

            /// <summary>
            /// Refills from the tree's current root, so a reset walk sees the items present now.
            /// </summary>
            internal void Reset() {
                this.stack.Clear();
                this.Intialize();
            }

            void System.Collections.IEnumerator.Reset() {
                this.Reset();
            }

            public void Dispose() {
            }
        }

        /// <summary>
        /// Small array-backed stack; Pop and Clear overwrite freed slots with default so popped
        /// nodes are not kept alive through the array. Peek and Pop do not check for an empty
        /// stack, and on one the array index is -1.
        /// </summary>
        private class Stack<W> {
            private W[] _array;

            private int _size;

            private const int _defaultCapacity = 4;

            public Stack(int capacity) {
                this._array = new W[capacity];
                this._size = 0;
            }

            public int Count {
                get { return this._size; }
            }

            public void Clear() {
                Array.Clear(this._array, 0, this._size);
                this._size = 0;
            }

            public W Peek() {
                return this._array[this._size - 1];
            }

            public W Pop() {
                W w = this._array[--this._size];
                this._array[this._size] = default(W);
                return w;
            }

            public void Push(W item) {
                // A full array doubles, for example from 6 to 12 slots; a zero-length array grows
                // to 4.
                if (this._size == this._array.Length) {
                    W[] newArray = new W[(this._array.Length == 0 ? 4 : 2 * this._array.Length)];
                    Array.Copy(this._array, 0, newArray, 0, this._size);
                    this._array = newArray;
                }
                this._array[this._size++] = item;
            }
        }

        /// <summary>
        /// Produced by RotationNeeded and consumed by the switch in remove.
        /// </summary>
        private enum TreeRotation : int {
            LeftRotation = 1,
            RightRotation = 2,
            RightLeftRotation = 3,
            LeftRightRotation = 4,
        }
    }

    /// <summary>
    /// Wraps one material definition and its lazily built Unity material. Texture slot 0 is bound
    /// as the main texture, slot 1 as _BumpMap and slot 2 as _LightMap, as UnUse and Update show.
    /// </summary>
    private class MaterialMem {
        public int indx {
            get; private set;
        }
        public vim.MaterialDef def {
            get; private set;
        }

        public UnityEngine.Material instance {
            get {
                return _instance;
            }
            // Assigning the same material does nothing; otherwise the old value is reported
            // destroyed and the new one created, and either may be null.
            set {
                if (_instance == value) return;
                sendUnityMaterialDestroyed(_instance);
                _instance = value;
                sendUnityMaterialCreated(_instance);
            }
        }

        public List<MaterialMem> otherObjectTypes;
        public long objectType = -1;

        /// <summary>
        /// True after Update has bound textures into the material; UnUse clears it at zero uses
        /// while keeping the Material object, and the next Update binds the textures again.
        /// </summary>
        public bool instanceCreated;
        private UnityEngine.Material _instance;

        /// <summary>
        /// -1 marks a counter not yet started; InitUseCounter moves it to 0 once, and Use and UnUse
        /// then change it.
        /// </summary>
        public int useCounter = -1;
        public TextureMem[] texturesMem;

        /// <summary>
        /// The builder tick of the last MemCheck that counted this material, so one tick does not
        /// count it twice.
        /// </summary>
        public int strategy_tick;

        public int change_tick;

        private bool isWater;

        public MaterialMem(int indx, vim.MaterialDef def) {
            this.indx = indx; this.def = def;
        }

        /// <summary>
        /// Water materials are never destroyed here. For the rest, the instance is cleared through
        /// the setter first so the destroyed notice goes out, and then the Unity object is
        /// destroyed.
        /// </summary>
        public void delete() {
            if (isWater)
                return;
            if (this.instance != null) {
                Material m = this.instance;
                this.instance = null;
                Object.Destroy(m);
            }
        }

        /// <summary>
        /// Acts only on the first call; texturesMem must already be filled by PreCreate.
        /// </summary>
        public void InitUseCounter() {
            if (useCounter == -1) {
                useCounter = 0;

                for (int i = 0; i < texturesMem.Length; i++) {
                    if (texturesMem[i] != null) {
                        texturesMem[i].InitUseCounter();
                    }
                }
            }
        }

        /// <summary>
        /// Asks the textures only once per builder tick, and a later call in the same tick returns
        /// false. With bInc false the tick is not stored, so a later call asks again. Every texture
        /// is asked, with no early exit, and the result is true if any of them answers true.
        /// </summary>
        public bool MemCheck(SceneBuilder2 SB, bool bInc) {
            if (strategy_tick != SB.strategy_cur_tick) {
                if (bInc) {
                    strategy_tick = SB.strategy_cur_tick;
                }

                bool result = false;
                for (int i = 0; i < texturesMem.Length; i++) {
                    if (texturesMem[i] != null) {
                        if (texturesMem[i].MemCheck(SB, bInc)) {
                            result = true;
                        }
                    }
                }
                return result;
            }
            return false;
        }

        /// <summary>
        /// Going from 1 to 0 uses detaches each texture slot whose texture has its instance
        /// created, while the material object itself stays; going from 2 to 1 changes nothing on
        /// the material. In both cases UnUse is then passed to every texture, outside the lock.
        /// </summary>
        public void UnUse() { // single thread
            lock (this) {
                useCounter--;
                if (useCounter == 0) {
                    // материал уже не нужен сцене, освобождаем ресурсы
                    if (instanceCreated == true) {
                        Material mat = instance;
                        TextureMem tex;
                        tex = texturesMem[0];
                        if (tex != null && tex.instanceCreated == true) {
                            mat.mainTexture = null;
                        }
                        tex = texturesMem[1];
                        if (tex != null && tex.instanceCreated == true) {
                            mat.SetTexture("_BumpMap", null);
                        }
                        tex = texturesMem[2];
                        if (tex != null && tex.instanceCreated == true) {
                            mat.SetTexture("_LightMap", null);
                        }
                        instanceCreated = false;
                    }
                }
            }
            for (int i = 0; i < texturesMem.Length; i++) {
                if (texturesMem[i] != null) {
                    texturesMem[i].UnUse();
                }
            }
        }

        /// <summary>
        /// Builds the three slots once, and calling it again does nothing. Slots 0 and 1 come from
        /// THIS.textures, and an out-of-range index is written back into def as -1. For example,
        /// with 4 textures, diffuseMap_index 4 becomes -1, and a rejected normal map index later
        /// keeps Update from choosing the bumped shader. Slot 2 is left empty here.
        /// </summary>
        public void PreCreate() {
            if (texturesMem != null)
                return;
            texturesMem = new TextureMem[3];
            if (def.diffuseMap_index >= 0 && def.diffuseMap_index <= THIS.textures.Count - 1) {
                texturesMem[0] = THIS.textures[def.diffuseMap_index];
            }
            else {
                def.diffuseMap_index = -1;
            }

            if (def.normalMap_index >= 0 && def.normalMap_index <= THIS.textures.Count - 1) {
                texturesMem[1] = THIS.textures[def.normalMap_index];
            }
            else {
                def.normalMap_index = -1;
            }
        }

        /// <summary>
        /// Only a count of exactly 0 returns false; otherwise every non-null texture must also
        /// report Used.
        /// </summary>
        public bool Used() {
            // проверяет, действительно ли материал нужен сцене (все его текстуры загружены)
            if (useCounter == 0)
                return false;
            for (int i = 0; i < texturesMem.Length; i++) {
                TextureMem tex = texturesMem[i];
                if (tex != null) {
                    if (!tex.Used())
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the counter is changed under the lock; each texture's Use is called after it.
        /// </summary>
        public void Use() {
            lock (this) {
                useCounter++;
            }
            for (int i = 0; i < texturesMem.Length; i++) {
                TextureMem tex = texturesMem[i];
                if (tex != null) {
                    tex.Use(); // single thread
                }
            }
        }

        /// <summary>
        /// Stops at the first texture that fails to load, so later textures are not tried; if every
        /// slot is empty the result is true.
        /// </summary>
        public bool Load(SceneBuilder2 SB) {
            for (int i = 0; i < texturesMem.Length; i++) {
                TextureMem tex = texturesMem[i];
                if (tex != null) {
                    if (!tex.Load(SB))
                        return false;
                }
            }
            return true;
        }
        public bool UpdateTextures() {
            for (int i = 0; i < texturesMem.Length; i++) {
                TextureMem tex = texturesMem[i];
                if (tex != null) {
                    if (!tex.Update())
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True as soon as any texture reports native creation in progress.
        /// </summary>
        public bool ExistNativeCreating() {
            for (int i = 0; i < texturesMem.Length; i++) {
                TextureMem tex = texturesMem[i];
                if (tex != null) {
                    if (tex.IsNativeCreating()) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True as soon as any texture reports a native instance created.
        /// </summary>
        public bool ExistNativeCreated() {
            for (int i = 0; i < texturesMem.Length; i++) {
                TextureMem tex = texturesMem[i];
                if (tex != null) {
                    if (tex.IsNativeCreated()) {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Updates every texture and ignores the results, then builds the material the first time
        /// or restores detached textures later. The shader choice takes the first match in this
        /// order: water, billboard, billboard16, flag bit 1 for alpha test, flag bit 2 for
        /// transparency, a normal map for bumped. Flag bit 2 with transparency of 0.01 or less
        /// stays Specular and never reaches the normal map test. For example, flags 3 gives
        /// AlphaTest, and flags 2 with transparency 0.005 gives Specular.
        /// </summary>
        public void Update(vim.LightMapDef lightMapDef, List<vim.Color> ambientCube, vim.LodDef lodDef) {
            for (int i = 0; i < texturesMem.Length; i++) {
                TextureMem tex = texturesMem[i];
                if (tex != null) {
                    tex.Update();
                }
            }

            if (instance == null) {
                // create
                ShaderType type = ShaderType.Specular;
                if (def.materialType == vim.MaterialDef.MaterialType.water) {
                    type = ShaderType.Water;
                }
                else if (def.materialType == vim.MaterialDef.MaterialType.billboard) {
                    type = ShaderType.Billboard;
                }
                else if (def.materialType == vim.MaterialDef.MaterialType.billboard16) {
                    type = ShaderType.Billboard16;
                }
                else if ((def.flags & 1) == 1) {
                    // флаг AlphaTest
                    type = ShaderType.AlphaTest;
                }
                else if ((def.flags & 2) == 2) {
                    // флаг переносимостиTransparency
                    if (def.transparency > 0.01f) {
                        type = ShaderType.TransparecySpecular;
                    }
                }
                else if (def.normalMap_index >= 0) {
                    // нормалмаппинг
                    type = ShaderType.BumpedSpecular;
                }

                // Taken before the emission override, so a self-illuminated alpha-test material
                // still gets its main texture below.
                bool isTestAlpha = type == ShaderType.AlphaTest;
                if (def.emission > 1f) {
                    // самосветящая поверхность
                    type = ShaderType.SelfIluminated;
                }

                // A LOD with topology 1 overrides every earlier choice, emission included.
                if (lodDef != null && lodDef.topology == 1) {
                    type = ShaderType.PointCloud;
                }

                Material mat = MaterialBuilder.Instance.Build(type);
                mat.setMaterialType(def.materialType);

                // Water skips every option below and is marked so that delete keeps it.
                if (type == ShaderType.Water) {
                    this.isWater = true;
                }
                else if (type == ShaderType.PointCloud) {
                    // ничего не делать
                }
                else {
                    #region set options
                    // Opacity is 1 - transparency; transparency 0.25 gives alpha 0.75.
                    mat.color = new Color(def.diffuse.r, def.diffuse.g, def.diffuse.b, 1.0f - def.transparency);
                    mat.SetColor("_ColorCoding", scene.NodeColor.ColorNone);
                    mat.SetColor("_SpecColor", def.specular.toUnity2());
                    mat.SetFloat("_Shininess", 0.8f);
                    mat.SetFloat("_Glossness", def.glossness);
                    mat.SetFloat("_Emission", def.emission);
                    mat.SetFloat("_Angle", def.angle);
                    mat.SetVector("_OffsetScale", new Vector4(def.offset.x, def.offset.y, def.scale.x, def.scale.y));

                    TextureMem tm = texturesMem[0];
                    if (tm != null && tm.instanceCreated == true) {
                        // The diffuse texture is bound when emission is below 1 or for alpha test;
                        // emission of exactly 1.0 is not self-illuminated either, so without alpha
                        // test it gets no main texture.
                        if (def.emission < 1.0f) {
                            // самосвечение использует неверно вычисленные альфа канал
                            mat.mainTexture = tm.instance;
                        }
                        else if (isTestAlpha) {
                            mat.mainTexture = tm.instance;
                        }
                    }
                    // Without LOD tangents, or without a normal map slot, the material is rebuilt
                    // as Specular and type is changed too, so the later checks see Specular.
                    if (type == ShaderType.BumpedSpecular) {
                        TextureMem tmn = texturesMem[1];
                        if (tmn != null && lodDef != null && lodDef.exist_tangents) {
                            if (tmn.instanceCreated == true) {
                                mat.SetTexture("_BumpMap", tmn.instance);
                            }
                            mat.SetFloat("_BumpAmount", def.bumpAmount);
                        }
                        else {
                            mat = MaterialBuilder.Instance.Change(mat, ShaderType.Specular);
                            type = ShaderType.Specular;
                        }
                    }
                    if (type == ShaderType.AlphaTest) {
                        mat.SetFloat("_Cutoff", def.alphaTestValue);
                    }

                    // A lightmap slot together with a lightmap definition, or per-vertex lights in
                    // the LOD, switches the three base shaders to a lightmapped variant named from
                    // THIS.lightingType and a matching suffix; other shaders are left as they are.
                    TextureMem tml = texturesMem[2];
                    if ((tml != null && lightMapDef != null) ||
                        (lodDef != null && lodDef.exist_lights)) {
                        // MeshLightingTests.TestLightMesh, данные хранятся в lights[], нужен цветной шейдер
                        // MeshLightingTests.TestLightmappedMesh, данные хранятся в текстурах, нужен LightMapped шейдер
                        // выбор нужного шейдера
                        string name = mat.shader.name;
                        if (name == "Daltalia/Bumped/Specular" ||
                            name == "Daltalia/Specular" ||
                            name == "Daltalia/Alphatest") {

                            string suffix =
                                name == "Daltalia/Specular" ? "Specular" :
                                name == "Daltalia/Alphatest" ? "Alphatest" :
                                "Bumped/Specular";
                            string new_shader_name = string.Format("Daltalia/{0}mapped/{1}", THIS.lightingType, suffix);
                            Shader sh = Shader.Find(new_shader_name);
                            // If the variant cannot be found, the error is logged and the material
                            // keeps its current shader.
                            if (sh == null) {
                                Debug.LogErrorFormat("SceneBuilder: Can't find shader {0} for material {1}", new_shader_name, mat.name);
                            }
                            else {
                                mat.shader = sh;
                                if (tml != null && lightMapDef != null && tml.instanceCreated == true) {
                                    Texture2D light = tml.instance;
                                    mat.SetTexture("_LightMap", light);
                                    mat.SetTextureOffset("_LightMap", lightMapDef.offset.toUnity2());
                                    mat.SetTextureScale("_LightMap", lightMapDef.scale.toUnity2());
                                    // Packs the lightmap size and its reciprocals: 256 by 128
                                    // gives (256, 128, 0.00390625, 0.0078125).
                                    Vector4 uvstep = new Vector4(light.width, light.height, 1.0f / light.width, 1.0f / light.height);
                                    mat.SetVector("_uv2Step", uvstep);
                                }
                            }
                        }
                    }
                    else if (ambientCube != null && ambientCube.Count == 6) {
                        // цветной шейдер из нескольких
                        string name = mat.shader.name;
                        if (name == "Daltalia/Bumped/Specular" ||
                            name == "Daltalia/Specular") {
                            string new_shader_name = string.Format("Daltalia/{0}ed/", THIS.lightingType);
                            mat.shader = name == "Daltalia/Specular" ? Shader.Find(new_shader_name + "Specular") : Shader.Find(new_shader_name + "Bumped/Specular");
                            mat.SetColor("_AmbientLeft", ambientCube[(int)vim.LightCube.Orientation.left].toUnity2());
                            mat.SetColor("_AmbientRight", ambientCube[(int)vim.LightCube.Orientation.right].toUnity2());
                            mat.SetColor("_AmbientTop", ambientCube[(int)vim.LightCube.Orientation.top].toUnity2());
                            mat.SetColor("_AmbientBottom", ambientCube[(int)vim.LightCube.Orientation.bottom].toUnity2());
                            mat.SetColor("_AmbientFront", ambientCube[(int)vim.LightCube.Orientation.front].toUnity2());
                            mat.SetColor("_AmbientBack", ambientCube[(int)vim.LightCube.Orientation.back].toUnity2());
                        }
                    } // else if (ambientCube != null && ambientCube.Count == 6) {
                    #endregion
                } // if type != water

                // Set through the property so the created notice goes out.
                this.instance = mat;
            }
            else {
                // восстановление материала
                if (instanceCreated == false) {
                    Material mat = instance;
                    TextureMem tex;
                    tex = texturesMem[0];
                    if (tex != null && tex.instanceCreated == true) {
                        mat.mainTexture = tex.instance;
                    }
                    tex = texturesMem[1];
                    if (tex != null && tex.instanceCreated == true) {
                        mat.SetTexture("_BumpMap", tex.instance);
                    }
                    tex = texturesMem[2];
                    if (tex != null && tex.instanceCreated == true && lightMapDef != null) {
                        Texture2D light = tex.instance;
                        mat.SetTexture("_LightMap", light);
                        mat.SetTextureOffset("_LightMap", lightMapDef.offset.toUnity2());
                        mat.SetTextureScale("_LightMap", lightMapDef.scale.toUnity2());
                        Vector4 uvstep = new Vector4(light.width, light.height, 1.0f / light.width, 1.0f / light.height);
                        mat.SetVector("_uv2Step", uvstep);
                    }
                }
            } // if instance == null

            // Set on both paths, so UnUse knows there are bindings to detach.
            this.instanceCreated = true;
        }

        /// <summary>
        /// Runs the fixed order PreCreate, Use, Load, Update with no lightmap, ambient cube or LOD.
        /// Load's result is ignored, so Update runs even after a texture fails; with a null LOD a
        /// bumped material falls back to Specular.
        /// </summary>
        public void LoadAndCreate() {
            this.PreCreate();
            this.Use();
            this.Load(SceneBuilder2.THIS);
            this.Update(null, null, null);
        }
    }

    private partial class MeshMem {
        /// <summary>
        /// Wraps one mesh definition; the instance is built from the definition's first LOD only.
        /// </summary>
        public int indx { get; private set; }
        public vim.MeshDef def;
        public Lod instance;
        public int useCounter = -1;

        /// <summary>
        /// Byte estimate of a LOD: 12 bytes per vertex for positions and normals, 16 for tangents,
        /// 8 per UV set, 4 for colours and for lights, and 2 per index. Example: 1000 vertices with
        /// normals and uv1 and one surface of 3000 indices give 12000 + 12000 + 8000 + 6000 = 38000
        /// for sys and 40048 for driver.
        /// </summary>
        public struct MemUsage {
            public int sys;
            public int driver;

            public MemUsage(vim.LodDef lod) {
                driver = 0;
                int vert = lod.verticesCount;
                driver += vert * 3 * 4; // Vector3
                if (lod.exist_normals) {
                    driver += vert * 3 * 4;
                }
                if (lod.exist_tangents) {
                    driver += vert * 4 * 4;
                }
                if (lod.exist_uv1) {
                    driver += vert * 2 * 4;
                }
                if (lod.exist_uv2) {
                    driver += vert * 2 * 4;
                }
                if (lod.exist_colors) {
                    driver += vert * 4;
                }
                if (lod.exist_lights) {
                    driver += vert * 4;
                }
                // A point cloud with one unindexed surface is counted as one 2-byte index per
                // vertex.
                if (lod.topology == 1 &&
                    lod.surfaces.Count == 1 &&
                    lod.surfaces[0].indicesCount == 0) {
                    driver += vert * 2;
                }
                else {
                    // indexBuffers
                    for (int i = 0; i < lod.surfaces.Count; i++) {
                        driver += lod.surfaces[i].indicesCount * 2;
                    }
                }

                // sys leaves out the fixed 2048 bytes added to driver.
                sys = driver;
                driver += 2048;
            }
        }

        public partial class LodBuf {
            // расчет памяти по объектам такой же как выше
            public Vector3[] vertices;
            public Color32[] colors;
            public Vector2[] uvs1;
            public Vector2[] uvs2;
            public Vector3[] normals;
            public Vector4[] tangents;
            public Color32[] lights;
            public int[][] surfaces;
            public int memBuf;
            public bool loaded;

            private static float[] sin256;
            private static float[] cos256;

            /// <summary>
            /// Fills both tables once for all instances, in 256 steps around the circle; index 64
            /// is a quarter turn, giving sin 1 and cos close to 0.
            /// </summary>
            private void initSinCos256() {
                if (sin256 != null) {
                    return;
                }
                sin256 = new float[256];
                cos256 = new float[256];
                for (int i = 0; i < 256; i++) {
                    double angle = i * (2.0 * Math.PI) / 256;
                    sin256[i] = (float)Math.Sin(angle);
                    cos256[i] = (float)Math.Cos(angle);
                }
            }

            /// <summary>
            /// Marks the buffer unloaded before passing it to CycleBuf2.FreeLodBuf.
            /// </summary>
            public void Clear() {
                loaded = false;
                CycleBuf2.FreeLodBuf(this);
            }

            public bool Create(vim.LodDef def) {
                return CycleBuf2.AllocLodBuf(this, def);
            }

            /// <summary>
            /// Adds or subtracts memBuf under the builder's memory lock, so the total stays
            /// balanced only when increments and decrements are paired.
            /// </summary>
            public void MemBufInc(SceneBuilder2 SB, bool bInc) {
                lock (SB.strategy_lock_mem) {
                    if (bInc) {
                        SB.strategy_cur_mem_buf += memBuf;
                    }
                    else {
                        SB.strategy_cur_mem_buf -= memBuf;
                    }
                }
            }
        }

        public MeshMem(int indx, vim.MeshDef def) {
            this.indx = indx;
            this.def = def;
        }
        /// <summary>
        /// Shares the definition and starts at zero uses; instance stays null and indx keeps its
        /// default of 0.
        /// </summary>
        public MeshMem(MeshMem other) {
            def = other.def;
            useCounter = 0;
        }

        public void InitUseCounter() {
            if (useCounter == -1) {
                useCounter = 0;
            }
        }

        /// <summary>
        /// The instance must exist, since UnUse is passed to it after the decrement whatever the
        /// new count is.
        /// </summary>
        public void UnUse(SceneBuilder2 SB) { // single thread
            lock (this) {
                useCounter--;
            }
            this.instance.UnUse(SB);
        }

        /// <summary>
        /// Returns true at once if an instance exists. A first LOD above 65000 vertices is logged
        /// and rejected, which fits the 2-byte indices counted in MemUsage. If the Lod's own
        /// PreCreate fails, instance is reset to null so a later call tries again.
        /// </summary>
        public bool PreCreate() {
            if (instance != null)
                return true;
            if (def.lods[0].verticesCount > 65000) {
                Log.Write("Big mesh object found, vertices: " + def.lods[0].verticesCount);
                return false;
            }

            instance = new Lod(def.lods[0]);
            if (instance.PreCreate() == false) {
                instance = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only a count of exactly 0 returns false; otherwise the answer comes from the instance.
        /// </summary>
        public bool Used() {
            // проверяет, действительно ли меш нужен сцене (все его текстуры и материалы загружены)
            if (useCounter == 0)
                return false;
            return instance.Used();
        }

        public void Use() {
            lock (this) {
                useCounter++;
            }
            instance.Use();
        }

        public virtual bool Load(SceneBuilder2 SB) {
            return instance.Load(SB);
        }
        public virtual void LoadMeshBreak(SceneBuilder2 SB) {
            instance.LoadMeshBreak(SB);
        }

        public virtual bool Update() {
            return instance.Update();
        }

        /// <summary>
        /// The mesh is handed out only once the object reports it is loaded, and null otherwise.
        /// </summary>
        public virtual Mesh GetForRender(ObjectMem obj) {
            if (obj.IsLoaded) {
                return instance.mesh;
            }
            else {
                return null;
            }
        }

        /// <summary>
        /// Does nothing if an instance already exists, so no use is added then; Update runs only
        /// after Load succeeds.
        /// </summary>
        public void LoadAndCreate() {
            if (instance != null)
                return;
            if (PreCreate() == false)
                return;
            Use();
            if (Load(SceneBuilder2.THIS)) {
                Update();
            }
        }

    } // MeshMem

} // class SceneBuilder2
