/*
 * Keeps nodes in circular doubly linked root lists, with each node's children in a circular list
 * reached through Child, and _min pointing at the root with the smallest key. Insert and
 * DecreaseKey only relink a few pointers. RemoveMin moves the minimum's children up to the root
 * list, then Consolidate merges roots of equal degree until each degree appears once. DecreaseKey
 * cuts a node whose key drops below its parent's, and CascadingCut uses Mark to cut a parent once
 * it has lost a second child. Nodes are linked to each other directly, so a node can be in only
 * one heap at a time.
 */
using System.Collections.Generic;
using ArmadaData;

namespace Armada
{
    /// <summary>
    /// A min-priority queue of FibonacciHeapNode, keyed by FibonacciHeapNode.Key. Callers derive
    /// their own node type to carry data. The order in which equal keys come out depends only on
    /// the order of the calls, so it is the same on every machine.
    /// </summary>
    public class FibonacciHeap
    {
        /// <summary>
        /// Root with the smallest key, or null when empty; from it, Left and Right reach the whole
        /// root list.
        /// </summary>
        private FibonacciHeapNode _min;
        /// <summary>
        /// Scratch table for Consolidate, indexed by degree; it is kept between calls only to reuse
        /// its storage and is cleared at the start of each call.
        /// </summary>
        private List<FibonacciHeapNode> _degreeTable = new List<FibonacciHeapNode>();

        public bool IsEmpty
        {
            get { return _min == null; }
        }

        /// <summary>
        /// Forgets the root list only; the nodes keep their links until Insert relinks them.
        /// </summary>
        public void Clear()
        {
            _min = null;
        }

        public void Insert(FibonacciHeapNode node, FInt key)
        {
            node.Init(key);
            AddToRoots(node);
        }

        public FibonacciHeapNode RemoveMin()
        {
            FibonacciHeapNode min = _min;
            if (min == null)
            {
                return null;
            }

            // The children become roots.
            FibonacciHeapNode child = min.Child;
            // Parents are cleared first, then one Splice joins the whole child list into the root
            // list right after min, with no per-child relinking.
            if (child != null)
            {
                FibonacciHeapNode c = child;
                do
                {
                    c.Parent = null;
                    c = c.Right;
                }
                while (c != child);
                Splice(min, child);
                min.Child = null;
            }

            // Unlink the minimum from the root list.
            min.Left.Right = min.Right;
            min.Right.Left = min.Left;

            // min still points at its old right neighbour, so this holds only when min was the
            // sole root and had no children to splice in.
            if (min.Right == min)
            {
                _min = null;
            }
            else
            {
                // Any remaining root will do as a start; Consolidate walks the root list from here
                // and sets _min to the true minimum.
                _min = min.Right;
                Consolidate();
            }

            // Leaves the removed node as a one-node list, so it can be inserted again.
            min.Left = min;
            min.Right = min;
            return min;
        }

        /// <summary>
        /// Lowers the key of a node that is in the heap. A key that is not lower is ignored.
        /// </summary>
        public void DecreaseKey(FibonacciHeapNode node, FInt key)
        {
            if (key >= node.Key)
            {
                return;
            }

            node.Key = key;
            FibonacciHeapNode parent = node.Parent;
            if (parent != null && node.Key < parent.Key)
            {
                Cut(node, parent);
                CascadingCut(parent);
            }

            // Cut has already updated _min through AddToRoots; this check covers a node that is
            // already a root. It reads _min.Key, so the heap must not be empty, which holds when
            // node is in it.
            if (node.Key < _min.Key)
            {
                _min = node;
            }
        }

        private void AddToRoots(FibonacciHeapNode node)
        {
            node.Parent = null;
            if (_min == null)
            {
                node.Left = node;
                node.Right = node;
                _min = node;
                return;
            }

            // Puts node just right of _min. The test is strict, so an equal key keeps the current
            // _min and equal keys leave in an order fixed by the calls.
            node.Left = _min;
            node.Right = _min.Right;
            _min.Right.Left = node;
            _min.Right = node;
            if (node.Key < _min.Key)
            {
                _min = node;
            }
        }

        /// <summary>
        /// Joins the circular list that holds b into the one that holds a, right after a.
        /// </summary>
        private static void Splice(FibonacciHeapNode a, FibonacciHeapNode b)
        {
            // Example: lists a, a2 and b, b2 become a, b, b2, a2; both lists must be non-empty.
            FibonacciHeapNode aRight = a.Right;
            FibonacciHeapNode bLeft = b.Left;
            a.Right = b;
            b.Left = a;
            bLeft.Right = aRight;
            aRight.Left = bLeft;
        }

        private void Consolidate()
        {
            _degreeTable.Clear();

            // The roots are copied first because Link unlinks roots while the loop runs, which
            // would break a walk along Right.
            List<FibonacciHeapNode> roots = new List<FibonacciHeapNode>();
            FibonacciHeapNode r = _min;
            do
            {
                roots.Add(r);
                r = r.Right;
            }
            while (r != _min);

            foreach (FibonacciHeapNode root in roots)
            {
                FibonacciHeapNode x = root;
                int degree = x.Degree;
                // Merges x with any earlier tree of the same degree, raising the degree each time.
                // Example: roots A (key 5, degree 0) then B (key 3, degree 0): B finds A in slot
                // 0, keeps the lower key, takes A as its child and moves on to slot 1. On equal
                // keys the later root becomes the parent.
                while (true)
                {
                    // Grows the table lazily so that any degree is a valid index.
                    while (_degreeTable.Count <= degree)
                    {
                        _degreeTable.Add(null);
                    }

                    FibonacciHeapNode y = _degreeTable[degree];
                    if (y == null)
                    {
                        break;
                    }

                    if (y.Key < x.Key)
                    {
                        FibonacciHeapNode t = x;
                        x = y;
                        y = t;
                    }

                    Link(y, x);
                    _degreeTable[degree] = null;
                    degree++;
                }
                _degreeTable[degree] = x;
            }

            // Rebuilds the root list from the table in rising degree, and AddToRoots finds the new
            // minimum; among equal keys the root of lowest degree wins.
            _min = null;
            foreach (FibonacciHeapNode node in _degreeTable)
            {
                if (node != null)
                {
                    AddToRoots(node);
                }
            }
        }

        /// <summary>
        /// Makes root y a child of root x.
        /// </summary>
        private static void Link(FibonacciHeapNode y, FibonacciHeapNode x)
        {
            // Takes y out of the root list and makes it a one-node list before joining it to x's
            // children.
            y.Left.Right = y.Right;
            y.Right.Left = y.Left;
            y.Left = y;
            y.Right = y;
            y.Parent = x;

            if (x.Child == null)
            {
                x.Child = y;
            }
            else
            {
                Splice(x.Child, y);
            }

            x.Degree++;
            y.Mark = false;
        }

        private void Cut(FibonacciHeapNode node, FibonacciHeapNode parent)
        {
            // node is an only child when it is its own right neighbour, and then the parent is
            // left with no children.
            if (node.Right == node)
            {
                parent.Child = null;
            }
            else
            {
                node.Left.Right = node.Right;
                node.Right.Left = node.Left;
                if (parent.Child == node)
                {
                    // Keeps the parent's Child pointer valid when it pointed at the removed node.
                    parent.Child = node.Right;
                }
            }

            parent.Degree--;
            node.Mark = false;
            AddToRoots(node);
        }

        private void CascadingCut(FibonacciHeapNode node)
        {
            FibonacciHeapNode parent = node.Parent;
            // Climbs the ancestors. The first unmarked one is marked and the climb stops; a marked
            // one has now lost a second child and is cut to the root list too. Roots are never
            // marked here, since the loop ends where Parent is null.
            while (parent != null)
            {
                if (!node.Mark)
                {
                    node.Mark = true;
                    return;
                }

                Cut(node, parent);
                node = parent;
                parent = node.Parent;
            }
        }
    }
}
