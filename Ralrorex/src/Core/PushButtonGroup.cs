/*
 * Represents an upper and lower push button pair that belongs to a PushButtonPanel and has a
 * position given by Order. Both button setters relay changes through ButtonChanged, whether the
 * slot is swapped or the held button raises its own Changed. Each setter detaches from the old
 * button before storing and attaching to the new one. Dispose removes both handlers, and equality
 * is decided by Id alone.
 */
using System;
using System.Linq;

namespace Ralrorex.Core
{
    public class PushButtonGroup : IDisposable, IEquatable<PushButtonGroup>
    {
        public int Id { get; set; }

        public Guid GUID { get; set; }

        /// <summary>
        /// Receives the affected button; when a slot is cleared, it receives null.
        /// </summary>
        public Action<PushButton> ButtonChanged;

        private PushButton upperButton;
        public PushButtonPanel PushButtonPanel { get; set; }

        public PushButton UpperButton

        {
            get => upperButton;
            set
            {
                if (upperButton != value)
                {
                    // Detaching first stops a replaced button from still driving this group's
                    // ButtonChanged.
                    if (upperButton != null)
                        upperButton.Changed -= UpperButton_Changed;

                    upperButton = value;

                    ButtonChanged?.Invoke(upperButton);

                    if (upperButton != null)
                        upperButton.Changed += UpperButton_Changed;
                }
            }
        }

        private PushButton lowerButton;
        public PushButton LowerButton
        {
            get => lowerButton;
            set
            {
                if (lowerButton != value)
                {
                    if (lowerButton != null)
                        lowerButton.Changed -= LowerButton_Changed;

                    lowerButton = value;

                    ButtonChanged?.Invoke(lowerButton);

                    if (lowerButton != null)
                        lowerButton.Changed += LowerButton_Changed;
                }
            }
        }
        public int Order { get; set; }
        public bool IsVisible { get; set; }

        /// <summary>
        /// Relies on orders starting at 0, as RaiseOrderChanged on the panel renumbers them.
        /// </summary>
        public bool IsFirst => Order == 0;
        /// <summary>
        /// True when Order equals the highest Order among the panel's groups. It needs
        /// PushButtonPanel to be set, and it throws when the panel has no groups because Last is
        /// called on an empty list.
        /// </summary>
        public bool IsLast => Order == this.PushButtonPanel.ButtonGroups.OrderBy(b => b.Value.Order).ToList().Last().Value.Order;
        public bool Focused { get; set; }


        public PushButtonGroup(int id, Guid gUID, PushButtonPanel pushButtonPanel, PushButton upperButton, PushButton lowerButton, bool isVisible, int order)
        {
            this.Id = id;
            this.GUID = gUID;
            this.PushButtonPanel = pushButtonPanel;
            // Runs the setters, which subscribe to the buttons; ButtonChanged has no subscribers
            // yet, so nothing is relayed.
            this.UpperButton = upperButton;
            this.LowerButton = lowerButton;
            this.IsVisible = isVisible;
            this.Order = order;
        }

        /// <summary>
        /// Id stays 0 here, so until an Id is set, Equals treats this group as equal to any other
        /// group with Id 0.
        /// </summary>
        public PushButtonGroup(Guid gUID, PushButtonPanel pushButtonPanel, PushButton upperButton, PushButton lowerButton, int order)
        {
            this.GUID = gUID;
            this.PushButtonPanel = pushButtonPanel;
            this.UpperButton = upperButton;
            this.LowerButton = lowerButton;
            this.Order = order;
            this.IsVisible = true;
        }

        private void UpperButton_Changed() => this.ButtonChanged?.Invoke(this.upperButton);
        private void LowerButton_Changed() => this.ButtonChanged?.Invoke(this.lowerButton);


        /// <summary>
        /// Explicit implementation, so it can only be called through an IDisposable reference.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (upperButton != null)
                upperButton.Changed -= UpperButton_Changed;
            if (lowerButton != null)
                lowerButton.Changed -= LowerButton_Changed;
        }

        public bool Equals(PushButtonGroup other)
        {
            if (other == null) return false;
            return Id == other.Id;
        }
    }
}
