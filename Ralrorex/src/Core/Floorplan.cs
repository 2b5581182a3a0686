using System;
using System.Collections.Generic;

namespace Ralrorex.Core
{
    /// <summary>
    /// Floor map with its placed nodes and groups. Name, Description, File, X and Y raise their
    /// change event only when the new value differs from the stored one.
    /// </summary>
    public class Floorplan
    {
        public event EventHandler NameChanged;
        public event EventHandler DescriptionChanged;
        public event EventHandler FileChanged;
        public event EventHandler LocationChanged;
        /// <summary>
        /// These are plain delegate fields, not events. Assigning with = drops earlier handlers,
        /// and any holder can invoke them.
        /// </summary>
        public System.Action NodesAdded;
        public System.Action NodesRemoved;
        public System.Action GroupsAdded;
        public System.Action GroupsRemoved;

        // Nodes and Groups which are displayed on the floorplan
        public List<NodeLocation> Nodes { get; set; }
        public List<GroupLocation> Groups { get; set; }

        // Unique ID    
        public int Id { get; set; }

        // Name of floorplan
        private string name;
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                if (name != value)
                {
                    name = value;
                    NameChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        // Description of floorplan
        private string description;
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                if (description != value)
                {
                    description = value;
                    DescriptionChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        // Filename of image for floorplan
        private string file;
        public string File
        {
            get
            {
                return file;
            }
            set
            {
                if (file != value)
                {
                    file = value;
                    FileChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        // X coordinate on the map
        private double x;
        public double X
        {
            get
            {
                return x;
            }
            set
            {
                if (x != value)
                {
                    x = value;
                    // X and Y share LocationChanged, so moving both coordinates raises it twice.
                    LocationChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        // Y coordinate on the map
        private double y;
        public double Y
        {
            get
            {
                return y;
            }
            set
            {
                if (y != value)
                {
                    y = value;
                    LocationChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Constructor for floorplan.
        /// </summary>
        /// <param name="name">Name of the floorplan</param>
        /// <param name="description">Description of the floorplan</param>
        public Floorplan(String name, String description, String file)
        {
            this.name = name;
            this.description = description;
            this.file = file;

            Nodes = new List<NodeLocation>();
            Groups = new List<GroupLocation>();
        }

        /// <summary>
        /// Constructor for floorplan.
        /// </summary>
        /// <param name="id">Unique identifier</param>
        /// <param name="name">Name of the floorplan</param>
        /// <param name="description">Description of the floorplan</param>
        public Floorplan(int id, String name, String description, string file)
        {
            Id = id;
            this.name = name;
            this.description = description;
            this.file = file;

            Nodes = new List<NodeLocation>();
            Groups = new List<GroupLocation>();
        }

        /// <summary>
        /// Returns all nodes assigned to floorplan.
        /// </summary>
        /// <returns>List of nodes</returns>
        public List<Node> GetNodes()
        {
            // Returns a new list; removing from it does not touch Nodes.
            List<Node> nodes = new List<Node>();

            foreach (NodeLocation nodeLocation in Nodes)
            {
                nodes.Add(nodeLocation.Node);
            }

            return nodes;
        }

        /// <summary>
        /// Returns all groups assigned to floorplan.
        /// </summary>
        /// <returns>List of groups</returns>
        public List<Group> GetGroups()
        {
            List<Group> groups = new List<Group>();

            foreach (GroupLocation groupLocation in Groups)
            {
                groups.Add(groupLocation.Group);
            }

            return groups;
        }

        /// <summary>
        /// Adds node to floorplan.
        /// </summary>
        /// <param name="nodeLocation">Node to insert</param>
        public void AddNode(NodeLocation nodeLocation)
        {
            // There is no duplicate check: the same location can be added twice, and NodesAdded
            // fires on every call.
            Nodes.Add(nodeLocation);
            NodesAdded?.Invoke();
        }

        /// <summary>
        /// Removes node from floorplan.
        /// </summary>
        /// <param name="nodeLocation">Node to remove</param>
        public void RemoveNode(NodeLocation nodeLocation)
        {
            // Matches by Node.Id, so a different NodeLocation for the same node still removes the
            // entry. Only the first match is removed, and NodesRemoved fires only when something
            // was removed.
            int index = Nodes.FindIndex(n => n.Node.Id == nodeLocation.Node.Id);
            if (index >= 0)
            {
                Nodes.RemoveAt(index);
                NodesRemoved?.Invoke();
            }
        }

        /// <summary>
        /// Adds group to floorplan.
        /// </summary>
        /// <param name="groupLocation">Group to insert</param>
        public void AddGroup(GroupLocation groupLocation)
        {
            Groups.Add(groupLocation);
            GroupsAdded?.Invoke();
        }

        /// <summary>
        /// Removes group from floorplan.
        /// </summary>
        /// <param name="groupLocation">Group to remove</param>
        public void RemoveGroup(GroupLocation groupLocation)
        {
            // Same rule as RemoveNode: it matches by Group.Id, removes the first match only, and
            // raises GroupsRemoved only on an actual removal.
            int index = Groups.FindIndex(g => g.Group.Id == groupLocation.Group.Id);
            if (index >= 0)
            {
                Groups.RemoveAt(index);
                GroupsRemoved?.Invoke();
            }
        }

        /// <summary>
        /// Determines if the node is being shown on the floorplan.
        /// </summary>
        /// <param name="node">Node</param>
        /// <returns>Returns true if node is present on the floorplan, otherwise returns false</returns>
        public Boolean Contains(Node node)
        {
            // Uses Node's == operator, not the Id match used by RemoveNode.
            foreach (NodeLocation n in Nodes)
            {
                if (n.Node == node)
                {
                    return true;
                }
            }
            return false;
        }

    }

}
