/*
 * Builds the editor's browsable tree of game data: an unnamed root holds one category node per
 * data type, each optionally split into sub-category nodes by the item's editor category, with
 * data items as leaves. Every insertion goes through AddNode, which attaches the child and
 * re-sorts its siblings, so children stay ordered. ReloadData walks the tree and swaps each leaf's
 * data for the entry in the active data set whose key equals the node's display name. Lookups
 * match by display name rather than by reference.
 */
using Armada.Graphics;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using ArmadaData;

namespace Armada.GUI.Screens.Editor {
    public class EditorUtils {
        public EditorUtils() {
        }

        public class DataTree {
            private DataTreeNode _root;

            public DataTree() {
                _root = new DataTreeNode(null, null);
            }

            /// <summary>
            /// Sub-category nodes are created on first use, so two items both tagged "Rocks" end up
            /// under one shared "Rocks" node.
            /// </summary>
            public void AddDataCategory<T>(string displayName) where T : BaseData {
                var categoryNode = AddNode(_root, displayName, null);
                var list = DataSet.Active.GetAllData<T>();
                list.Sort((a, b) => a.DisplayName.CompareTo(b.DisplayName));
                foreach (T data in list) {
                    if (data.EditorCategory != null) {
                        var subCategoryNode = categoryNode.Children.Find(x => x.DisplayName == data.EditorCategory);

                        if (subCategoryNode == null) {
                            subCategoryNode = AddNode(categoryNode, data.EditorCategory, null);
                        }

                        AddNode(subCategoryNode, data.DisplayName, data);
                    } else {
                        AddNode(categoryNode, data.DisplayName, data);
                    }

                }
            }

            private DataTreeNode AddNode(DataTreeNode parent, string dispName, BaseData data) {
                var newNode = new DataTreeNode(dispName, data);
                parent.AddChild(newNode);
                newNode.Parent = parent;
                return newNode;
            }

            public void ReloadData() {
                ReloadData(_root);
            }

            /// <summary>
            /// Category nodes carry no data and are left alone; a leaf with no matching key keeps
            /// its old data.
            /// </summary>
            private void ReloadData(DataTreeNode node) {
                if (node.Data != null) {
                    foreach (var pair in DataSet.Active.GetAllData()) {
                        if (pair.Key == node.DisplayName) {
                            node.Data = pair.Value;
                            break;
                        }
                    }
                }

                foreach (var child in node.Children) {
                    ReloadData(child);
                }
            }

            public DataTreeNode GetNodeWithData(BaseData data) {
                return FindNodeWithData(_root, data);
            }

            /// <summary>
            /// Depth-first in sorted child order, returning the first leaf whose data has the same
            /// display name; data must be non-null once a leaf is reached.
            /// </summary>
            private DataTreeNode FindNodeWithData(DataTreeNode node, BaseData data) {
                if (node.Data != null && node.Data.DisplayName == data.DisplayName) {
                    return node;
                }

                foreach (DataTreeNode child in node.Children) {
                    var childList = FindNodeWithData(child, data);
                    if (childList != null) {
                        return childList;
                    }
                }

                return null;
            }

            /// <summary>
            /// Only finds categories added with a display name equal to the enum value's name.
            /// </summary>
            public DataTreeNode GetTopLevelCategory(DataType type) {
                foreach (DataTreeNode node in _root.Children) {
                    if (node.DisplayName == type.ToString()) {
                        return node;
                    }
                }

                return null;
            }
        }

        public class DataTreeNode : System.IComparable<DataTreeNode> {
            public string DisplayName { get; private set; }
            public BaseData Data { get; internal set; }
            public bool IsCategory { get; private set; }

            public Color DisplayColor { get; private set; }

            internal DataTreeNode Parent;
            internal List<DataTreeNode> Children;
            /// <summary>
            /// A null data marks a category, shown in orange; decor that blocks movement is gray,
            /// everything else white.
            /// </summary>
            public DataTreeNode(string dispName, BaseData data = null) {
                Data = data;
                IsCategory = data == null;
                DisplayName = dispName;
                DisplayColor = Color.White;

                if (IsCategory) {
                    DisplayColor = Color.Orange;
                }

                if (data is DecorData && (data as DecorData).BlockMovement) {
                    DisplayColor = Color.Gray;
                }
                Children = new List<DataTreeNode>();
            }

            /// <summary>
            /// The whole child list is re-sorted on each add, using CompareTo below.
            /// </summary>
            public void AddChild(DataTreeNode child) {
                Children.Add(child);
                Children.Sort();
            }

            public int CompareTo(DataTreeNode compareNode) {
                if (compareNode == null) {
                    return 1;
                }

                // When either node is a category, the display names are compared.
                if (IsCategory || compareNode.IsCategory) {
                    return DisplayName.CompareTo(compareNode.DisplayName);
                }

                // Reaching a data display name can throw, for example when it is null; the catch
                // then falls back to comparing hash codes.
                try {
                    return Data.DisplayName.CompareTo(compareNode.Data.DisplayName);
                } catch (System.Exception) {
                    return DisplayName.GetHashCode().CompareTo(compareNode.GetHashCode());
                }

            }
        }


    }
}
