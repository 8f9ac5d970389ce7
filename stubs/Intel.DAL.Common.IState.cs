// Stand-in for the host framework's state trees (the data a job gives back, the target state).
// It is not the real host: a plain tree of named nodes holding values, and a navigator over it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Intel.DAL.Common.BinaryUtilities;

namespace Intel.DAL.Common.IState
{
    /// <summary>
    /// Thrown when a navigation finds no node.
    /// </summary>
    public class StateNavigationException : Exception
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public StateNavigationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when a state tree does not have the structure an operation needs.
    /// </summary>
    public class TDefNavigationErrorException : Exception
    {
        /// <summary>
        /// Creates the exception with its message.
        /// </summary>
        public TDefNavigationErrorException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Reads values relative to a position in a state tree.
    /// </summary>
    public interface IStateAccess
    {
        /// <summary>
        /// The bit value of the current node.
        /// </summary>
        BitData Read();

        /// <summary>
        /// The bit value of the node at a dotted path below the current one.
        /// </summary>
        BitData Read(string path);

        /// <summary>
        /// The object value of the node at a dotted path below the current one.
        /// </summary>
        object ReadObj(string path);
    }

    /// <summary>
    /// A navigator over a state tree; it stands on one node.
    /// </summary>
    public interface IStateNav : IStateAccess
    {
        /// <summary>
        /// Name of the current node.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Where the current node's bits sit in its parent's value ("" when they don't).
        /// </summary>
        object MapIntoParent { get; }

        /// <summary>
        /// Whether the current node holds a value.
        /// </summary>
        bool HasValue { get; }

        /// <summary>
        /// Number of children of the current node.
        /// </summary>
        int ChildCount { get; }

        /// <summary>
        /// The value of the current node when it is bit data, else null.
        /// </summary>
        new object Read();

        /// <summary>
        /// The value of the node at a path when it is bit data, else null.
        /// </summary>
        new object Read(string path);

        /// <summary>
        /// The value of the current node, whatever it is.
        /// </summary>
        object ReadObj();

        /// <summary>
        /// The value of the node at a path, whatever it is.
        /// </summary>
        new object ReadObj(string path);

        /// <summary>
        /// Navigators on the children of the current node.
        /// </summary>
        IStateNavIterator GetNextGenNodes();

        /// <summary>
        /// Navigators on the children of the current node that have the given name.
        /// </summary>
        IStateNavIterator GetNextGenNodes(string name);

        /// <summary>
        /// Moves to the first child of the current node with this name; false when there is none.
        /// </summary>
        bool MoveToChild(string name);

        /// <summary>
        /// Moves to the index-th child of the current node with this name; false when there is none.
        /// </summary>
        bool MoveToChild(string name, int index);

        /// <summary>
        /// Moves to the first child.
        /// </summary>
        void MoveToFirstChild();

        /// <summary>
        /// Moves to the parent.
        /// </summary>
        void MoveToParent();

        /// <summary>
        /// A navigator on the same node.
        /// </summary>
        IStateNav Clone();

        /// <summary>
        /// The subtree below the current node as text.
        /// </summary>
        string __repr__();
    }

    /// <summary>
    /// A list of navigators that is also a cursor.
    /// </summary>
    public interface IStateNavIterator : IEnumerable<IStateNav>
    {
        /// <summary>
        /// Number of navigators.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// The navigator the cursor stands on; null before the first or after the last.
        /// </summary>
        IStateNav Current { get; }

        /// <summary>
        /// Moves the cursor to the next navigator.
        /// </summary>
        bool MoveNext();

        /// <summary>
        /// Moves the cursor before the first navigator.
        /// </summary>
        void Reset();
    }

    /// <summary>
    /// One node of a state tree: a name, an optional value, children.
    /// </summary>
    [Serializable]
    public class StateTreeNode
    {
        /// <summary>
        /// Creates a node, optionally with a value.
        /// </summary>
        public StateTreeNode(string name, object value = null, string mapIntoParent = "")
        {
            Name = name;
            Value = value;
            MapIntoParent = mapIntoParent;
        }

        /// <summary>
        /// The node's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The node's value (BitData or any object); null when it has none.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Where the node's bits sit in its parent's value.
        /// </summary>
        public string MapIntoParent { get; set; }

        /// <summary>
        /// The parent; null for a root.
        /// </summary>
        public StateTreeNode Parent { get; private set; }

        /// <summary>
        /// The children in order.
        /// </summary>
        public List<StateTreeNode> Children { get; } = new List<StateTreeNode>();

        /// <summary>
        /// Appends a child and returns it.
        /// </summary>
        public StateTreeNode Add(StateTreeNode child)
        {
            child.Parent = this;
            Children.Add(child);
            return child;
        }

        /// <summary>
        /// Appends a new child with a value and returns it.
        /// </summary>
        public StateTreeNode Add(string name, object value = null)
        {
            return Add(new StateTreeNode(name, value));
        }

        /// <summary>
        /// The first child with this name (case-insensitive), or null.
        /// </summary>
        public StateTreeNode Child(string name)
        {
            return ChildrenNamed(name).FirstOrDefault();
        }

        /// <summary>
        /// The children with this name (case-insensitive), in order.
        /// </summary>
        public IEnumerable<StateTreeNode> ChildrenNamed(string name)
        {
            return Children.Where(c => String.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The node at a dotted path below this one, or null.
        /// </summary>
        public StateTreeNode Find(string path)
        {
            StateTreeNode node = this;
            foreach (string part in path.Split('.'))
            {
                node = node == null ? null : node.Child(part);
            }
            return node;
        }
    }

    /// <summary>
    /// The stand-in navigator over a StateTreeNode tree.
    /// </summary>
    [Serializable]
    public class StateNav : IStateNav
    {
        private StateTreeNode _node;

        /// <summary>
        /// A navigator standing on the given node.
        /// </summary>
        public StateNav(StateTreeNode node)
        {
            _node = node;
        }

        /// <inheritdoc/>
        public string Name
        {
            get { return _node.Name; }
        }

        /// <inheritdoc/>
        public object MapIntoParent
        {
            get { return _node.MapIntoParent; }
        }

        /// <inheritdoc/>
        public bool HasValue
        {
            get { return _node.Value != null; }
        }

        /// <inheritdoc/>
        public int ChildCount
        {
            get { return _node.Children.Count; }
        }

        /// <inheritdoc/>
        public object Read()
        {
            return _node.Value as BitData;
        }

        /// <inheritdoc/>
        public object Read(string path)
        {
            return _Find(path).Value as BitData;
        }

        /// <inheritdoc/>
        public object ReadObj()
        {
            return _node.Value;
        }

        /// <inheritdoc/>
        public object ReadObj(string path)
        {
            return _Find(path).Value;
        }

        BitData IStateAccess.Read()
        {
            return _node.Value as BitData;
        }

        BitData IStateAccess.Read(string path)
        {
            return _Find(path).Value as BitData;
        }

        /// <inheritdoc/>
        public IStateNavIterator GetNextGenNodes()
        {
            return _Navigators(_node.Children);
        }

        /// <inheritdoc/>
        public IStateNavIterator GetNextGenNodes(string name)
        {
            return _Navigators(_node.ChildrenNamed(name));
        }

        /// <inheritdoc/>
        public bool MoveToChild(string name)
        {
            return MoveToChild(name, 0);
        }

        /// <inheritdoc/>
        public bool MoveToChild(string name, int index)
        {
            StateTreeNode child = _node.ChildrenNamed(name).ElementAtOrDefault(index);
            if (child == null)
            {
                return false;
            }
            _node = child;
            return true;
        }

        /// <inheritdoc/>
        public void MoveToFirstChild()
        {
            if (_node.Children.Count == 0)
            {
                throw new StateNavigationException(String.Format("'{0}' has no children", _node.Name));
            }
            _node = _node.Children[0];
        }

        /// <inheritdoc/>
        public void MoveToParent()
        {
            if (_node.Parent == null)
            {
                throw new StateNavigationException(String.Format("'{0}' has no parent", _node.Name));
            }
            _node = _node.Parent;
        }

        /// <inheritdoc/>
        public IStateNav Clone()
        {
            return new StateNav(_node);
        }

        /// <inheritdoc/>
        public string __repr__()
        {
            StringBuilder text = new StringBuilder();
            _Repr(_node, text, 0);
            return text.ToString();
        }

        /// <summary>
        /// The current node's name.
        /// </summary>
        public override string ToString()
        {
            return _node.Name;
        }

        private static void _Repr(StateTreeNode node, StringBuilder text, int indent)
        {
            text.Append(' ', indent).Append(node.Name);
            if (node.Value != null)
            {
                text.Append(" = ").Append(node.Value);
            }
            text.Append(Environment.NewLine);
            foreach (StateTreeNode child in node.Children)
            {
                _Repr(child, text, indent + 2);
            }
        }

        private static IStateNavIterator _Navigators(IEnumerable<StateTreeNode> nodes)
        {
            return new StateNavIterator(nodes.Select(c => (IStateNav)new StateNav(c)).ToList());
        }

        private StateTreeNode _Find(string path)
        {
            StateTreeNode node = _node.Find(path);
            if (node == null)
            {
                throw new StateNavigationException(String.Format("'{0}' has no node '{1}'", _node.Name, path));
            }
            return node;
        }
    }

    /// <summary>
    /// The stand-in iterator: a fixed list of navigators with a cursor.
    /// </summary>
    [Serializable]
    public class StateNavIterator : IStateNavIterator, IEnumerator<IStateNav>
    {
        private readonly List<IStateNav> _items;
        private int _position = -1;

        /// <summary>
        /// An iterator over the given navigators.
        /// </summary>
        public StateNavIterator(List<IStateNav> items)
        {
            _items = items;
        }

        /// <inheritdoc/>
        public int Count
        {
            get { return _items.Count; }
        }

        /// <inheritdoc/>
        public IStateNav Current
        {
            get { return _position >= 0 && _position < _items.Count ? _items[_position] : null; }
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        /// <inheritdoc/>
        public bool MoveNext()
        {
            if (_position < _items.Count)
            {
                _position++;
            }
            return _position < _items.Count;
        }

        /// <inheritdoc/>
        public void Reset()
        {
            _position = -1;
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <inheritdoc/>
        public IEnumerator<IStateNav> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    /// <summary>
    /// An in-memory copy of a state subtree, as the commands library hands it to its users.
    /// </summary>
    public class StateNode
    {
        /// <summary>
        /// The node's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The node's value; null when it has none.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// The copied children.
        /// </summary>
        public List<StateNode> Children { get; } = new List<StateNode>();

        /// <summary>
        /// The navigator the copy was read from, kept so that a write can find the node again.
        /// </summary>
        public IStateNav CachedStateNav { get; set; }

        /// <summary>
        /// Copies the subtree below a navigator.
        /// </summary>
        public static StateNode _ReadState(IStateNav stateNav)
        {
            StateNode node = new StateNode();
            node.Name = stateNav.Name;
            node.Value = stateNav.HasValue ? stateNav.ReadObj() : null;
            foreach (IStateNav child in stateNav.GetNextGenNodes())
            {
                node.Children.Add(_ReadState(child));
            }
            return node;
        }

        /// <summary>
        /// The node's name and value.
        /// </summary>
        public override string ToString()
        {
            return Value == null ? Name : Name + " = " + Value;
        }
    }
}
