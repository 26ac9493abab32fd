/*
 * Keeps objects in a tree of rectangles so an area query visits only the nodes that overlap it.
 * Insert builds the root from the first object's bounds and doubles it with Grow until the new
 * bounds fit. Place then drops the object down to a node and may Split a crowded leaf. Two
 * dictionaries shared by every method record each object's node, so Remove needs no search, and
 * its insertion number, which Query uses to sort. The tree subscribes to an object's BoundsChanged
 * on insert and unsubscribes on removal.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Armada.Utils
{
    /// <summary>
    /// A quad tree over integer rectangles (IQuadObject) for culling by area. The root grows to take
    /// in objects placed outside it. A leaf splits once it holds more than maxObjectsPerLeaf objects,
    /// but never into quadrants smaller than minLeafSize. An object lies in the deepest node that
    /// contains it whole. Objects that raise BoundsChanged are placed again.
    /// </summary>
    public class QuadTree<T> where T : class, IQuadObject
    {
        private class Node
        {
            public Rectangle Bounds;
            public Node[] Children;
            public List<T> Objects = new List<T>();

            public Node(Rectangle bounds)
            {
                Bounds = bounds;
            }
        }

        private Point _minLeafSize;
        private int _maxObjectsPerLeaf;
        private bool _sort;
        private Node _root;
        /// <summary>
        /// The node whose Objects list holds each object, kept in step by Place and Remove.
        /// </summary>
        private Dictionary<T, Node> _nodeOf = new Dictionary<T, Node>();
        /// <summary>
        /// Insertion number of each object, taken from _nextOrder, which only counts up; read by
        /// the sort in Query.
        /// </summary>
        private Dictionary<T, long> _order = new Dictionary<T, long>();
        private long _nextOrder;

        /// <param name="sort">Query returns the objects in the order they were inserted.</param>
        public QuadTree(Point minLeafSize, int maxObjectsPerLeaf, bool sort)
        {
            _minLeafSize = minLeafSize;
            _maxObjectsPerLeaf = maxObjectsPerLeaf;
            _sort = sort;
        }

        /// <summary>
        /// Adds the object, or places it again if it is already in the tree.
        /// </summary>
        public void Insert(T item)
        {
            // Removing first also unsubscribes BoundsChanged, so the handler added below is never
            // attached twice.
            if (_nodeOf.ContainsKey(item))
            {
                Remove(item);
            }

            Rectangle bounds = item.Bounds;
            if (_root == null)
            {
                // The first root sits at the first object's corner and is at least minLeafSize and
                // at least one unit wide and high, so each doubling in Grow makes progress.
                _root = new Node(new Rectangle(bounds.X, bounds.Y,
                    Math.Max(Math.Max(bounds.Width, _minLeafSize.X), 1), Math.Max(Math.Max(bounds.Height, _minLeafSize.Y), 1)));
            }

            while (!_root.Bounds.Contains(bounds))
            {
                Grow(bounds);
            }

            Place(_root, item, bounds);
            _order[item] = _nextOrder++;
            item.BoundsChanged += OnBoundsChanged;
        }

        public void Remove(T item)
        {
            Node node;
            if (!_nodeOf.TryGetValue(item, out node))
            {
                return;
            }

            // Nodes left empty stay in the tree, and the root never shrinks.
            node.Objects.Remove(item);
            _nodeOf.Remove(item);
            _order.Remove(item);
            item.BoundsChanged -= OnBoundsChanged;
        }

        /// <summary>
        /// Adds to results every object whose bounds intersect area.
        /// </summary>
        public void Query(Rectangle area, List<T> results)
        {
            if (_root == null)
            {
                return;
            }

            int first = results.Count;
            Query(_root, area, results);

            if (_sort)
            {
                // Only the range this call appended is sorted, so entries already in results keep
                // their place.
                results.Sort(first, results.Count - first, Comparer<T>.Create((a, b) => _order[a].CompareTo(_order[b])));
            }
        }

        private void Query(Node node, Rectangle area, List<T> results)
        {
            if (!node.Bounds.Intersects(area))
            {
                return;
            }

            foreach (T item in node.Objects)
            {
                if (item.Bounds.Intersects(area))
                {
                    results.Add(item);
                }
            }

            if (node.Children != null)
            {
                foreach (Node child in node.Children)
                {
                    Query(child, area, results);
                }
            }
        }

        private void OnBoundsChanged(object sender, EventArgs e)
        {
            T item = sender as T;
            if (item != null && _nodeOf.ContainsKey(item))
            {
                // Insert gives the object a new number; restoring the old one keeps its place in
                // sorted queries.
                long order = _order[item];
                Insert(item);
                _order[item] = order;
            }
        }

        /// <summary>
        /// Doubles the root toward the given bounds; the old root becomes one quadrant of the new
        /// one.
        /// </summary>
        private void Grow(Rectangle toward)
        {
            Rectangle old = _root.Bounds;
            bool left = toward.X < old.X;
            bool up = toward.Y < old.Y;
            Rectangle grown = new Rectangle(left ? old.X - old.Width : old.X, up ? old.Y - old.Height : old.Y,
                old.Width * 2, old.Height * 2);

            Node newRoot = new Node(grown);
            Split(newRoot);
            // Children run top-left, top-right, bottom-left, bottom-right. Growing left puts the
            // old root on the right, and growing up puts it at the bottom. E.g. old (0,0,10,10)
            // grown toward X -5 becomes (-10,0,20,20), whose child 1 is (0,0,10,10), exactly the
            // old root.
            int index = (left ? 1 : 0) + (up ? 2 : 0);
            newRoot.Children[index] = _root;
            _root = newRoot;
        }

        private void Place(Node node, T item, Rectangle bounds)
        {
            while (node.Children != null)
            {
                Node inside = null;
                foreach (Node child in node.Children)
                {
                    if (child.Bounds.Contains(bounds))
                    {
                        inside = child;
                        break;
                    }
                }

                // No child holds the bounds whole, so the object straddles a split line and stays
                // in this node.
                if (inside == null)
                {
                    break;
                }
                node = inside;
            }

            node.Objects.Add(item);
            _nodeOf[item] = node;

            // Only a leaf splits, and only when its halves stay at least minLeafSize. Placing
            // again from this node moves each object into a new child that holds it whole, which
            // may split that child in turn.
            if (node.Children == null && node.Objects.Count > _maxObjectsPerLeaf &&
                node.Bounds.Width / 2 >= _minLeafSize.X && node.Bounds.Height / 2 >= _minLeafSize.Y)
            {
                Split(node);
                List<T> objects = node.Objects;
                node.Objects = new List<T>();
                foreach (T o in objects)
                {
                    Place(node, o, o.Bounds);
                }
            }
        }

        private static void Split(Node node)
        {
            Rectangle b = node.Bounds;
            // For odd sizes the right and bottom children take the extra unit, so the four cover
            // the node exactly: a width of 5 gives 2 and 3.
            int halfW = b.Width / 2;
            int halfH = b.Height / 2;
            node.Children = new Node[]
            {
                new Node(new Rectangle(b.X, b.Y, halfW, halfH)),
                new Node(new Rectangle(b.X + halfW, b.Y, b.Width - halfW, halfH)),
                new Node(new Rectangle(b.X, b.Y + halfH, halfW, b.Height - halfH)),
                new Node(new Rectangle(b.X + halfW, b.Y + halfH, b.Width - halfW, b.Height - halfH)),
            };
        }
    }
}
