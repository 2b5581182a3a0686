using System;
using System.Collections.Generic;
using Ralrorex.Core;

namespace Ralrorex.HAL
{
    /// <summary>
    /// Command routed by HalManager to per-gateway queues. The runtime type of Object depends on
    /// Scope: a Gateway, Group, Node, List&lt;Node&gt; or object[] pair.
    /// </summary>
    public class HalCommand: IEquatable<HalCommand>, ICloneable
    {
        /// <summary>
        /// Gets or sets a value indicating the scope of receiver of this command.
        /// </summary>
        public HalCommandScope Scope { get; set; }

        /// <summary>
        /// Gets or sets a value indicating what type of HAL command should be invoked on receiver.
        /// </summary>
        public CommandName CommandName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating what object this command is applied to.
        /// </summary>
        public object Object { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HalCommand"/> class with a scope of the communication, command to be executed and the object itself.
        /// </summary>
        /// <param name="scope">Communication scope for underlying hal communication.</param>
        /// <param name="commandName">Command to be executed at receiver.</param>
        /// <param name="object">Object the command is applied to.</param>
        public HalCommand(HalCommandScope scope, CommandName commandName, object @object)
        {
            this.Scope = scope;
            this.CommandName = commandName;
            this.Object = @object;
        }

        /// <summary>
        /// Gateway, Group and Node objects match by Id. Node lists match when every node of this
        /// list has an Id in the other list, so order and extra nodes in the other list are
        /// ignored, and an empty list matches any list. Any other type returns false, even for the
        /// same instance.
        /// </summary>
        public bool HasEqualObject(HalCommand other)
        {
            if (this.Object.GetType().Equals(other.Object.GetType()))
            {
                if (this.Object.GetType().Equals(typeof(Gateway)))
                {
                    return ((Gateway)this.Object).Id == ((Gateway)other.Object).Id;
                }
                if (this.Object.GetType().Equals(typeof(Group)))
                {
                    return ((Group)this.Object).Id == ((Group)other.Object).Id;
                }
                if (this.Object.GetType().Equals(typeof(Node)))
                {
                    return ((Node)this.Object).Id == ((Node)other.Object).Id;
                }
                if (this.Object.GetType().Equals(typeof(List<Node>)))
                {
                    List<Node> otherNodes = (List<Node>)other.Object;

                    foreach (Node node in (List<Node>)this.Object)
                    {
                        if (otherNodes.Find((Node n) => { return n.Id == node.Id; }) == null)
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        public bool Equals(HalCommand other)
        {
            if (other == null)
            {
                return false;
            }
            // Reference comparison, because the operator is not overloaded here.
            if (this == other)
            {
                return true;
            }
            // Object must be non-null on both commands, or GetType throws.
            if (!this.Object.GetType().Equals(other.Object.GetType()))
            {
                return false;
            }
            // Gateway-scoped commands count as equal when they share a command name and gateway
            // Id, even if they are different Gateway instances.
            if (this.Scope == other.Scope && this.Scope == HalCommandScope.Gateway)
            {
                return this.CommandName == other.CommandName && ((Gateway)this.Object).Id == ((Gateway)other.Object).Id;
            }
            if (this.Scope == other.Scope && this.Scope == HalCommandScope.Node)
            {
                if (!this.Object.GetType().Equals(typeof(Node)) || !other.Object.GetType().Equals(typeof(Node)))
                {
                    return false;
                }

                return this.CommandName == other.CommandName && ((Node)this.Object).Id == ((Node)other.Object).Id;
            }
            // Remaining scopes fall back to the Object's own Equals, which is reference equality
            // unless that type overrides it.
            if (this.Scope == other.Scope && this.CommandName == other.CommandName)
            {
                return this.Object.Equals(other.Object);
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            return obj != null && obj.GetType().Equals(typeof(HalCommand)) && this.Equals((HalCommand)obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(this.Scope, this.CommandName, this.Object);
        }

        /// <summary>
        /// Shallow copy: the clone shares the same Object reference.
        /// </summary>
        public object Clone()
        {
            return new HalCommand(this.Scope, this.CommandName, this.Object);
        }
    }
}
