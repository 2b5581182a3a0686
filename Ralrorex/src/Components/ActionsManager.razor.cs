/*
 * Renders an ordered grid of Core.Action rows, with move arrows, value, name, parameters and a
 * delete icon on each, plus a footer that opens an ActionModal to add one. Row position comes from
 * each action's Order field, which is expected to run 0..Count-1 without gaps. MoveUp and MoveDown
 * swap Order with a neighbour, and Delete closes the gap it leaves. All of them change the list
 * instance held in Actions directly. Only a save from the modal calls OnActionsChanged; moves and
 * deletions just re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using ActionModal = Ralrorex.GUI.Shared.ActionAdd;

namespace Ralrorex.Components
{
    public class ActionsManager : ComponentBase
    {
        [Inject]
        Core.ControlPanel controlPanel { get; set; }

        [Parameter]
        public List<Core.Action> Actions { get; set; }

        [Parameter]
        public Action<List<Core.Action>> OnActionsChanged { get; set; }

        private ActionModal modalAction;

        protected override void OnInitialized()
        {
            // A null parameter becomes an empty list, so rendering and the handlers never need
            // null checks. The parent only gets this new list through OnActionsChanged.
            if (Actions == null) Actions = new List<Core.Action>();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "grid-container-actions");
            builder.AddMarkupContent(2, "<div class=\"grid-actions-header\"><div class=\"grid-actions-item\">&nbsp;</div>\r\n  <div class=\"grid-actions-item\">Akce</div>\r\n  <div class=\"grid-actions-item\">Název</div>\r\n  <div class=\"grid-actions-item\">Parametry</div>\r\n  <div class=\"grid-actions-item\">&nbsp;</div></div>");

            // Rows follow Order, not list position. The arrows are chosen by Order alone: with
            // Orders 0,1,2 the first row gets down, the second both and the third up.
            foreach (var action in Actions.OrderBy(a => a.Order))
            {
                // A lone action gets a blank cell instead of arrows.
                if (Actions.Count > 1)
                {
                    if (action.Order == 0)
                    {
                        builder.OpenElement(3, "div");
                        builder.AddAttribute(4, "class", "grid-actions-iconitem");
                        builder.AddAttribute(5, "style", "text-align:left;");
                        builder.OpenElement(6, "i");
                        builder.AddAttribute(7, "class", "fas fa-arrow-down");
                        // The foreach variable is fresh on each pass, so every click handler
                        // captures its own row's action.
                        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveDown(action)));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else if (action.Order < Actions.Count - 1)
                    {
                        builder.OpenElement(9, "div");
                        builder.AddAttribute(10, "class", "grid-actions-iconitem");
                        builder.AddAttribute(11, "style", "text-align:left;");
                        builder.OpenElement(12, "i");
                        builder.AddAttribute(13, "class", "fas fa-arrow-down");
                        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveDown(action)));
                        builder.CloseElement();
                        builder.AddMarkupContent(15, "\r\n     ");
                        builder.OpenElement(16, "i");
                        builder.AddAttribute(17, "class", "fas fa-arrow-up");
                        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveUp(action)));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(19, "div");
                        builder.AddAttribute(20, "class", "grid-actions-iconitem");
                        builder.AddAttribute(21, "style", "text-align:right;");
                        builder.OpenElement(22, "i");
                        builder.AddAttribute(23, "class", "fas fa-arrow-up");
                        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveUp(action)));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
                else
                {
                    builder.AddMarkupContent(25, "<div class=\"grid-actions-iconitem\">&nbsp;</div>");
                }

                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "grid-actions-item");
                builder.AddContent(28, action.Value);
                builder.CloseElement();
                builder.AddMarkupContent(29, "\r\n  ");
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "grid-actions-item");
                // The name is resolved through the injected control panel.
                builder.AddContent(32, action.GetName(controlPanel));
                builder.CloseElement();
                builder.AddMarkupContent(33, "\r\n  ");
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "grid-actions-item");
                builder.AddContent(36, action.GetParameters());
                builder.CloseElement();
                builder.AddMarkupContent(37, "\r\n  ");
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "grid-actions-iconitem");
                builder.OpenElement(40, "i");
                builder.AddAttribute(41, "class", "fas fa-trash-alt");
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(action)));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "grid-actions-footer");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "grid-actions-item");
            // Clicking the footer cell only opens the modal; the new action arrives later through
            // Action_OnSave.
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAction));
            builder.AddMarkupContent(48, "Přidat akci");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(49, "\r\n\r\n");

            // The modal gets the same Actions list and a plain Action delegate as OnSave. Its
            // reference is captured once it renders, so AddAction works only after the first
            // render.
            builder.OpenComponent<ActionModal>(50);
            builder.AddAttribute(51, "OnSave", new Action<Core.Action>(Action_OnSave));
            builder.AddAttribute(52, "Actions", Actions);
            builder.AddComponentReferenceCapture(53, value => modalAction = (ActionModal)value);
            builder.CloseComponent();
        }

        void AddAction()
        {
            modalAction.Show();
        }

        private void Action_OnSave(Core.Action action)
        {
            // A new action goes last: with Orders 0..2 present it gets Order 3, which keeps the
            // sequence gapless.
            action.Order = Actions.Count;
            Actions.Add(action);
            // OnSave is a plain delegate rather than an EventCallback, so nothing re-renders by
            // itself. InvokeAsync runs StateHasChanged on the component's dispatcher.
            InvokeAsync(() =>
            {
                StateHasChanged();
            });

            // The parent receives the same list instance, now containing the new action.
            OnActionsChanged?.Invoke(Actions);
        }

        private void MoveDown(Core.Action action)
        {
            // Swaps Order with the action one step later. For example, A at 1 and B at 2 become A
            // at 2 and B at 1. If A is already last, no neighbour is found and nothing changes.
            var next = Actions.Find(a => a.Order == action.Order + 1);
            if (next != null)
            {
                action.Order++;
                next.Order--;
            }

            StateHasChanged();
        }

        private void MoveUp(Core.Action action)
        {
            // The mirror of MoveDown: swaps with the action whose Order is one lower, and does
            // nothing for Order 0.
            var prev = Actions.Find(a => a.Order == action.Order - 1);
            if (prev != null)
            {
                action.Order--;
                prev.Order++;
            }

            StateHasChanged();
        }

        private void Delete(Core.Action action)
        {
            // The clicked instance: unsaved actions all share Id 0.
            var index = Actions.IndexOf(action);
            if (index >= 0)
            {
                Actions.RemoveAt(index);
                // Shifts every later action down by one to keep Orders gapless. Deleting Order 1
                // from 0,1,2 leaves 0,1.
                foreach (var other in Actions)
                {
                    if (other.Order > action.Order) other.Order--;
                }
            }
            StateHasChanged();
        }      
    }
}
