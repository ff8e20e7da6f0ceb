/*
 * Renders one notification as a list item showing its project code and task name, with a close
 * button that reports the notification's Id to the parent through the HideAsReaded callback. The
 * render tree is built by hand, and the two icon blocks are inserted as fixed markup. The parent
 * has to supply the notification parameter before the first render, because rendering and the
 * button handler both read it without a null check.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TimeTracking.Model;
using TimeTracking.Services;

namespace TimeTracking.Components.Subcomponents
{
    public class NotificationComponent : ComponentBase
    {
        /// <summary>
        /// Fixed icon markup is passed to AddMarkupContent as one raw HTML block, so Blazor treats
        /// it as a single frame and does not diff its inner elements.
        /// </summary>
        private const string PlayIconMarkup =
            "<div class=\"box icon-cnt\"><div class=\"icon\"><button>" +
            "<svg class=\"play\" viewBox=\"0 0 53 56\"><g transform=\"matrix(1,0,0,1,-59.7062,-1240.58)\">" +
            "<path d=\"M62.956,1243.83L62.956,1292.72L108.511,1268.47L62.956,1243.83Z\"></path>" +
            "</g></svg></button></div></div>";

        private const string CloseIconMarkup =
            "<svg viewBox=\"0 0 37 37\"><g>" +
            "<g transform=\"matrix(1,0,0,1,-1355.5,-2448.95)\"><path d=\"M1358,2451.45L1389.23,2482.68\"></path></g>" +
            "<g transform=\"matrix(-1,0,0,1,1391.73,-2448.95)\"><path d=\"M1358,2451.45L1389.23,2482.68\"></path></g>" +
            "</g></svg>";

        /// <summary>
        /// Each sequence number is a literal tied to its call site, and Blazor's diffing matches
        /// frames by these numbers, so any edit must keep them unique and in ascending order within
        /// the method.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "li");
            builder.AddMarkupContent(1, PlayIconMarkup + "\r\n    ");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "box name-cnt");
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "name");
            // Reads the notification parameter directly, so rendering throws if the parent left it
            // null.
            builder.AddContent(6, notification.ProjectCode);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n        ");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "name");
            builder.AddContent(10, notification.TaskNumberWithName);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(11, "\r\n    ");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "box close-cnt");
            builder.OpenElement(14, "button");
            // Creating the callback with this as receiver makes Blazor re-render this component
            // after HideAsReadedPressed finishes.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideAsReadedPressed));
            builder.AddMarkupContent(16, CloseIconMarkup);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        [Parameter]
        public EventCallback<int> HideAsReaded { get; set; }

        [Parameter]
        public Notification notification { get; set; }

        /// <summary>
        /// Passes only the notification's Id up to the parent, which decides what hiding means; if
        /// the parent bound no handler, InvokeAsync on the default EventCallback completes without
        /// doing anything.
        /// </summary>
        private async Task HideAsReadedPressed()
        {
            await HideAsReaded.InvokeAsync(notification.Id);
        }

        [Inject]
        private NotificationService notificationService { get; set; }
    }
}
