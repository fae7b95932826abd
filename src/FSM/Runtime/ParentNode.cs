/*
 * Builds a runnable graph from ParentNodeData in strict stages: create the nodes, initialize them
 * all, wire the links, then choose the start nodes. A link becomes a flow connection only between
 * two action nodes whose target has an action of that input name; every other link becomes a value
 * input on the target node. Bad links are logged and skipped, so a broken graph still builds with
 * the rest of its links. ScriptableParentNode wraps an asset's lists in a ParentNodeData and
 * caches the built graph until Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FSM
{
    // A graph built from ParentNodeData: its nodes (by name), their links, and its start nodes.
    public class ParentNode : Node
    {
        /// <summary>
        /// Keeps the data order; _byName holds the same nodes for lookup, and with a duplicate name
        /// the later node wins there while both stay in _nodes.
        /// </summary>
        private readonly List<Node> _nodes = new List<Node>();
        private readonly Dictionary<string, Node> _byName = new Dictionary<string, Node>();
        private readonly List<ActionNode> _start = new List<ActionNode>();

        public ParentNode(ParentNodeData data)
            : base(data)
        {
            foreach (NodeData nodeData in data.nodes)
            {
                Node node = nodeData.GetNode();
                // A node data that yields no node is dropped without a log, and links naming it
                // fail below.
                if (node == null)
                {
                    continue;
                }
                node.ParentName = Name;
                node.SetSerializationPath(null);
                _nodes.Add(node);
                _byName[node.Name] = node;
            }
            // A separate pass, so every node exists before any is initialized, and all are
            // initialized before a link is wired.
            foreach (Node node in _nodes)
            {
                node.Initialize();
            }
            // Action nodes that some flow link enters; used only for the default start set.
            HashSet<Node> flowTargets = new HashSet<Node>();
            foreach (NodeLink link in data.links)
            {
                Node from = FindNode(link.from);
                Node to = FindNode(link.to);
                // An end that names no node logs an error and skips this link; construction goes
                // on.
                if (from == null || to == null)
                {
                    Debug.LogError($"FSM: graph {Name} links {link.from}.{link.output} to {link.to}.{link.input}, a node that does not exist");
                    continue;
                }
                ActionNode source = from as ActionNode;
                ActionNode target = to as ActionNode;
                // Even between two action nodes, a link into an input that is not an action is
                // wired as a value link through AddInputLink.
                if (source != null && target != null && target.HasAction(link.input))
                {
                    // A flow link from an output the source does not have is dropped, not rewired
                    // as a value link.
                    if (!source.HasEvent(link.output))
                    {
                        Debug.LogError($"FSM: graph {Name} links {link.from}.{link.output}, an output {source.GetType().Name} does not create");
                        continue;
                    }
                    source.Connect(link.output, target, link.input);
                    flowTargets.Add(target);
                }
                else
                {
                    to.AddInputLink(link.input, from, link.output);
                }
            }
            // An explicit start list wins; names not found or not naming action nodes are ignored,
            // so the start set can end up empty.
            if (data.start != null && data.start.Count > 0)
            {
                foreach (string name in data.start)
                {
                    if (FindNode(name) is ActionNode startNode)
                    {
                        _start.Add(startNode);
                    }
                }
            }
            else
            {
                // Default: every action node no flow link enters, except OnTimeNode. With flow
                // A→B, a lone C and an OnTimeNode T, the start nodes are A and C.
                foreach (Node node in _nodes)
                {
                    if (node is ActionNode actionNode && !flowTargets.Contains(actionNode) && !(node is OnTimeNode))
                    {
                        _start.Add(actionNode);
                    }
                }
            }
        }

        public Node FindNode(string name)
        {
            // Dictionary lookup would throw on a null key, so null is answered with null.
            if (name == null)
            {
                return null;
            }
            _byName.TryGetValue(name, out Node node);
            return node;
        }

        // Start nodes when no type is given, else every action node of that type.
        internal List<ActionNode> GetStartNodes(Type startType, bool inherited = true)
        {
            if (startType == null)
            {
                // A copy, so callers may change the list without touching the graph's own start
                // set.
                return new List<ActionNode>(_start);
            }
            List<ActionNode> result = new List<ActionNode>();
            // With a type given, the start list is ignored and nodes are matched by type alone.
            foreach (Node node in FindNodes(startType, inherited))
            {
                if (node is ActionNode actionNode)
                {
                    result.Add(actionNode);
                }
            }
            return result;
        }

        internal List<Node> FindNodes(Type type, bool inherited)
        {
            List<Node> result = new List<Node>();
            foreach (Node node in _nodes)
            {
                Type nodeType = node.GetType();
                // The exact type always matches; with inherited, subclasses of it match as well.
                if (nodeType == type || (inherited && type.IsAssignableFrom(nodeType)))
                {
                    result.Add(node);
                }
            }
            return result;
        }

        public override void SetSerializationPath(string prefix, Dictionary<string, Node> references = null)
        {
            // Passes the same prefix and references to every child, so one call covers the whole
            // graph.
            base.SetSerializationPath(prefix, references);
            foreach (Node node in _nodes)
            {
                node.SetSerializationPath(prefix, references);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            foreach (Node node in _nodes)
            {
                node.Dispose();
            }
        }
    }

    // A graph asset: Resources/<path>.json holds the fields of a ParentNodeData ("nodes", "links", "start"); the asset name names the graph.
    public class ScriptableParentNode : ScriptableObject
    {
        /// <summary>
        /// Same names as the ParentNodeData fields that GetNode copies them into.
        /// </summary>
        public List<NodeData> nodes = new List<NodeData>();
        public List<NodeLink> links = new List<NodeLink>();
        public List<string> start = new List<string>();

        [NonSerialized]
        private ParentNode _node;

        public ParentNode GetNode()
        {
            // Built on the first call and cached; the data shares these lists, and later edits to
            // them are not seen until Dispose clears the cache.
            if (_node == null)
            {
                ParentNodeData data = new ParentNodeData();
                data.name = name;
                data.nodes = nodes;
                data.links = links;
                data.start = start;
                _node = new ParentNode(data);
            }
            return _node;
        }

        public void BeginNode()
        {
            // Runs the cached graph on the thread that NodeThread.GetThread returns.
            NodeThread.GetThread().FireThread(GetNode());
        }

        public void Dispose()
        {
            if (_node != null)
            {
                _node.Dispose();
                // Clearing the cache makes the next GetNode build a fresh graph.
                _node = null;
            }
        }
    }
}
