/*
 * Renders a working task card with a START button that toggles the task between running and
 * stopped and tells the parent through StartPressed or StopPressed. While the task is running, a
 * one-second PeriodicTimer loop calls StateHasChanged so the displayed state refreshes. The loop
 * can be started from initialization, from a parameter change, or from a button press. The fields
 * _timer, _cts and _timerTask hold the state of the current loop, and StartUpdateTimer cancels and
 * disposes any earlier loop before it creates a new one. DisposeAsync cancels the loop and waits
 * for it to end.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TimeTracking.Model;
using TimeTracking.Services;

namespace TimeTracking.Components.Subcomponents
{
    public class TaskComponent : ComponentBase, IAsyncDisposable
    {
        [Parameter]
        public EventCallback<int?> StartPressed { get; set; }
        [Parameter]
        public EventCallback<int?> StopPressed { get; set; }

        [Parameter]
        public WorkingTask task { get; set; }

        [Inject]
        private TaskService taskService { get; set; }

        /// <summary>
        /// The timer, its cancellation source and the running loop task all belong to the most
        /// recent StartUpdateTimer call; older loops are cancelled and are no longer tracked.
        /// </summary>
        private PeriodicTimer _timer;
        private CancellationTokenSource _cts;
        private Task _timerTask;

        /// <summary>
        /// Sequence numbers are hard-coded per call site for Blazor's diffing and must stay unique
        /// and increasing; task must be non-null because its fields are read directly.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "task-container");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "left-column");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "project-name");
            builder.AddContent(6, task.ProjectCode);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n        ");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "task-short-name");
            builder.AddContent(10, task.TaskNumber);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n        ");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "task-name");
            builder.AddContent(14, task.TaskName);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(15, "\r\n    ");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "right-column");
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "btn start");
            // The button's label stays START in both states; the handler decides what to do from
            // task.IsRunning.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartButtonPressed));
            builder.AddContent(21, "START");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Starts the refresh loop when a task arrives already running, for example after the
            // page reloads during an active task.
            if (task?.IsRunning == true)
            {
                _timerTask = StartUpdateTimer();
            }
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            // Parameters can flip IsRunning from outside; cancelling here stops the loop, and a
            // running task with no live token source starts one.
            if (task?.IsRunning == false && _cts != null)
            {
                // Cancel without Dispose leaves _cts non-null but cancelled, and the else-if
                // branch uses exactly that state to start a fresh loop later.
                _cts.Cancel();
            }
            else if (task?.IsRunning == true && (_cts == null || _cts.IsCancellationRequested))
            {
                _timerTask = StartUpdateTimer();
            }
        }

        private async Task StartUpdateTimer()
        {
            // Cancels any earlier loop and disposes its token source and timer before replacing
            // them, so two loops do not tick the same component.
            _cts?.Cancel();
            _cts?.Dispose();
            _timer?.Dispose();
            // This code runs synchronously before the first await, so _cts and _timer are already
            // replaced by the time the caller gets the task back and OnParametersSet checks _cts.
            _cts = new CancellationTokenSource();
            _timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

            try
            {
                // WaitForNextTickAsync returns false once the timer is disposed, which ends the
                // loop, and throws OperationCanceledException when the token is cancelled.
                while (await _timer.WaitForNextTickAsync(_cts.Token))
                {
                    // Lets the loop stop by itself when IsRunning is cleared without a cancel, so
                    // it does not have to wait for the token.
                    if (task?.IsRunning == false)
                        break;

                    // Timer continuations may run outside the renderer's synchronization context,
                    // so StateHasChanged is marshalled through InvokeAsync.
                    await InvokeAsync(() => StateHasChanged());
                }
            }
            catch (OperationCanceledException)
            {
                // Ожидаемо
            }
        }

        private async Task StartButtonPressed()
        {
            // IsRunning is changed locally before the parent is notified, so the loop's own check
            // and the next render already see the new state even if the parent callback is slow.
            if (task.IsRunning == true)
            {
                task.IsRunning = false;
                _cts?.Cancel();
                await StopPressed.InvokeAsync(task.TaskId);
            }
            else
            {
                task.IsRunning = true;
                // The loop task is stored and not awaited, because it only ends when it is
                // cancelled; awaiting it would block the click handler.
                _timerTask = StartUpdateTimer();
                await StartPressed.InvokeAsync(task.TaskId);
            }
        }

        /// <summary>
        /// Cancels first so the loop leaves WaitForNextTickAsync, then awaits it so no
        /// StateHasChanged runs after disposal completes; only the latest loop task is awaited.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _timer?.Dispose();

            if (_timerTask != null)
            {
                try
                {
                    await _timerTask;
                }
                catch (OperationCanceledException)
                {
                    // Ожидаемо
                }
            }
        }
    }
}
