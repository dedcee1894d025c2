/*
 * Reads newline-delimited JSON commands from standard input on the thread that calls
 * Controller.Run, and turns each one into an event posted to the given SynchronizationContext.
 * Each event carries a TaskCompletionSource that the handler must complete, fail or cancel. Run
 * blocks on that task before it reads the next line, so commands are handled one at a time and in
 * order. The loop ends on a "stop" command, a cancelled task, Stop(), end of input, or an error,
 * and Exited is then posted with the recorded exception or null. Stop() sets the shared done flag
 * and cancels the pending console read so a blocked ReadLine stops waiting.
 */
namespace TorviTro
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading;
    using System.Threading.Tasks;
    using CommonHelpers.LoggingService;
    using CommonHelpers.ServiceLocator;

    /// <summary>
    /// One control message, deserialized with case-insensitive names. For example,
    /// {"action":"start-recording","recordingId":"r1"} gives Action "start-recording" and a
    /// Properties dictionary holding only recordingId, because every member other than Action goes
    /// to the extension data.
    /// </summary>
    internal class Command
    {
        public String Action { get; set; }

        /// <summary>
        /// Stays null when the message has no members besides Action, which is why
        /// HandleStartRecording checks for null before looking up a key.
        /// </summary>
        [JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, System.Text.Json.JsonElement> Properties { get; set; }
    }

    internal class WinAPI
    {
        /// <summary>
        /// Win32 identifier for the standard input handle, as GetStdHandle expects it.
        /// </summary>
        private static int STD_INPUT_HANDLE = -10;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CancelIoEx(IntPtr handle, IntPtr lpOverlapped);

        /// <summary>
        /// Passing no OVERLAPPED pointer cancels every pending I/O request this process issued on
        /// the standard input handle, so a ReadLine blocked in Run stops waiting. The return values
        /// of both calls are ignored.
        /// </summary>
        public static void CancelStdInRead()
        {
            var stdin = GetStdHandle(STD_INPUT_HANDLE);
            CancelIoEx(stdin, IntPtr.Zero);
        }
    }

    /// <summary>
    /// Event payload that hands a command's completion back to Run. The handler must call exactly
    /// one of CommandCompleted, CommandFailed or CommandCancelled. Each of these settles the task
    /// Run waits on, and a second call throws InvalidOperationException because the
    /// TaskCompletionSource is already settled.
    /// </summary>
    public class CommandEventArgs : System.EventArgs
    {
        private TaskCompletionSource<bool> tcs;

        public string Name { get; private set; }

        public CommandEventArgs(String name, TaskCompletionSource<bool> task)
        {
            this.Name = name;
            this.tcs = task;
        }

        /// <summary>
        /// Settles the task successfully; Run then reads the next line, or leaves the loop if done
        /// was set, as after a stop command.
        /// </summary>
        public void CommandCompleted()
        {
            tcs.SetResult(true);
        }

        /// <summary>
        /// Faults the task; Run wraps the fault in an OperationCanceledException and ends the loop
        /// with it as the exit error.
        /// </summary>
        public void CommandFailed(Exception e)
        {
            tcs.SetException(e);
        }

        /// <summary>
        /// Run treats a cancelled task as a clean shutdown: it sets done, leaves the loop and posts
        /// Exited without an exception.
        /// </summary>
        public void CommandCancelled()
        {
            tcs.SetCanceled();
        }
    }

    /// <summary>
    /// Adds the Configuration built from the configure command's extra JSON members.
    /// </summary>
    public class ConfigureCommandEventArgs : CommandEventArgs
    {
        public Configuration Configuration { get; private set; }

        public ConfigureCommandEventArgs(Configuration config, String name, TaskCompletionSource<bool> task)
        : base(name, task)
        {
            this.Configuration = config;
        }
    }

    public class Controller
    {
        /// <summary>
        /// All four events are raised through syncContext.Post, so handlers run wherever the
        /// context dispatches them and not on the thread blocked in Run.
        /// </summary>
        public event EventHandler<CommandEventArgs> Stopped;
        public event EventHandler<CommandEventArgs> Started;
        public event EventHandler<Exception> Exited;
        public event EventHandler<ConfigureCommandEventArgs> Configured;

        private StreamReader reader;
        /// <summary>
        /// Loop flag shared by Run, Stop and HandleStopCommand. It starts true so that Stop before
        /// Run does nothing. Its value when an error occurs decides whether that error is reported
        /// through Exited.
        /// </summary>
        private bool done;

        private SynchronizationContext syncContext;

        public Controller(SynchronizationContext syncContext)
        {
            this.syncContext = syncContext;
            var stream = Console.OpenStandardInput(9999);
            this.reader = new StreamReader(stream, Console.InputEncoding, false, 9999);
            this.done = true;
        }

        /// <summary>
        /// Returns at once when the loop is not running or is already stopping, so repeated calls
        /// are harmless.
        /// </summary>
        public void Stop()
        {
            if (done)
            {
                return;
            }

            // Set before the read is cancelled, so that when ReadLine throws or returns null, Run
            // sees done and does not report the interruption as an error.
            done = true;
            WinAPI.CancelStdInRead();
        }

        /// <summary>
        /// Posts Stopped and marks the loop finished. Run still waits for the handler to settle the
        /// task, then leaves the loop instead of reading again.
        /// </summary>
        private void HandleStopCommand(TaskCompletionSource<bool> task)
        {
            syncContext.Post(o =>
                    {
                        Stopped?.Invoke(this, new CommandEventArgs("stop", task));
                    },
                    null);
            done = true;
        }

        private void HandleConfigureCommand(Command cmd, TaskCompletionSource<bool> task)
        {
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Enter HandleConfigureCommand");
            // Parsed on the Run thread before posting, so any exception it throws lands in Run's
            // catch blocks rather than in the event handler.
            var newConfig = Configuration.FromJson(cmd.Properties);
            syncContext.Post(o =>
                    {
                        Configured?.Invoke(this, new ConfigureCommandEventArgs(newConfig, "configure", task));
                    },
                    null);
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Exit HandleConfigureCommand");
        }

        private void HandleStartRecording(Command cmd, TaskCompletionSource<bool> task)
        {
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Enter HandleStartRecording");
            // When present, the recording id is attached to later log scopes under recording_id.
            // JsonElement.ToString gives a string value without its quotes, so "r1" is tagged as
            // r1.
            if (cmd.Properties != null && cmd.Properties.ContainsKey("recordingId"))
            {
                string recordingId = cmd.Properties["recordingId"].ToString();
                ServiceLocator.Instance.GetService<ILoggingService>().LogAsScopeTag("recording_id", recordingId);
            }
            syncContext.Post(o =>
                    {
                        Started?.Invoke(this, new CommandEventArgs("start-recording", task));
                    },
                    null);
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Exit HandleStartRecording");
        }

        /// <summary>
        /// Blocks the calling thread until the loop ends. Each pass reads one line, dispatches it,
        /// and waits for the handler's task before the next read. If this were the thread servicing
        /// syncContext, the posted handlers could not run until the wait gave up.
        /// </summary>
        public void Run()
        {
            // Reset here because the constructor leaves it true.
            done = false;
            Exception exception = null;
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Start running the controller loop");
            while (!done)
            {
                try
                {
                    var input = reader.ReadLine();
                    // Null means end of input. An end nobody asked for is reported as an error,
                    // while one after Stop or a stop command just ends the loop.
                    if (input == null)
                    {
                        if (!done)
                        {
                            // If we haven't already been told to shut down, then we want
                            // to report something went wrong (compared to the output pipe
                            // breaking because we're exiting).
                            throw new ControllerInputExhaustedException();
                        }
                        break;
                    }

                    ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Received new control message: " + (input ?? "(null)"), Sentry.BreadcrumbLevel.Info, "controller-message", "info");

                    // Invalid JSON raises JsonException, which is only logged, so a bad line is
                    // skipped and the next one is read.
                    Command cmd = JsonSerializer.Deserialize<Command>(input, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    // A fresh completion source for each command: the handler settles it, and this
                    // thread watches result.
                    TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();
                    Task<bool> result = task.Task;
                    //Handle all the different messages from the console applications
                    ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Executing Action" + cmd.Action);
                    // An action matching no case posts no event, so nothing settles the task and
                    // the wait below runs its full course.
                    switch (cmd.Action)
                    {
                        case "stop":
                            HandleStopCommand(task);
                            break;
                        case "configure":
                            HandleConfigureCommand(cmd, task);
                            break;
                        case "start-recording":
                            HandleStartRecording(cmd, task);
                            break;
                    }

                    //Wait for the task to complete, but have the wait be interruptable
                    //If hasn't completed after waitCount number of waits and waitTimems, break
                    int waitCount = 5, waitTimeMs = 15000;
                    // Up to five waits of 15 seconds each, 75 seconds in total, stopping early
                    // once the task settles. Wait throws AggregateException for a faulted or
                    // cancelled task, and the catch only leaves this loop so that the state checks
                    // below classify the outcome.
                    while (!result.IsCompleted && waitCount > 0)
                    {
                        waitCount--;
                        try
                        {
                            result.Wait(waitTimeMs);
                        }
                        catch (Exception)
                        {
                            break;
                        }

                    }

                    // Checked in this order. Cancelled ends the loop cleanly. Faulted and
                    // still-pending both throw OperationCanceledException, which the matching
                    // catch records as the exit error unless done is already set.
                    if (result.IsCanceled)
                    {
                        done = true;
                    }

                    if (result.IsFaulted)
                    {
                        throw new OperationCanceledException("Command " + cmd.Action + " failed with exception", result.Exception);
                    }

                    // Still pending after all the waits, which is treated as a timeout for this
                    // command.
                    if (!result.IsCompleted)
                    {
                        throw new OperationCanceledException("Command " + cmd.Action + " took too long to complete");
                    }
                }
                catch (JsonException je)
                {
                    // Not fatal: done is left as it is, so the loop goes on to the next line.
                    ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("JsonException in Run()" + je.Message + " " + je.InnerException?.ToString(), Sentry.BreadcrumbLevel.Error);
                }
                catch (InvalidOperationException ioe)
                {
                    ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("InvalidOperation in Run()" + ioe.Message + " " + ioe.InnerException?.ToString(), Sentry.BreadcrumbLevel.Error);
                    if (!done)
                    {
                        // If done, then it's likely our input stream was closed because application
                        // is exiting. In this case, we ignore any exception
                        // Otherwise, track this latest exception
                        exception = ioe;
                    }
                    // Set whether or not the error was kept, so this catch and the two below
                    // always end the loop.
                    done = true;
                }
                catch (OperationCanceledException oe)
                {
                    ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("OperationCancelled in Run()" + oe.Message + " " + oe.InnerException?.ToString(), Sentry.BreadcrumbLevel.Error);
                    if (!done)
                    {
                        // If done, then it's likely our input stream was closed because application
                        // is exiting. In this case, we ignore any exception
                        // Otherwise, track this latest exception
                        exception = oe;
                    }
                    done = true;
                }
                catch (Exception e)
                {
                    // Catches anything the earlier handlers miss, such as
                    // ControllerInputExhaustedException unless it derives from one of the types
                    // caught above.
                    ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Error in Run()" + e.Message + " " + e.InnerException?.ToString(), Sentry.BreadcrumbLevel.Error);
                    if (!done)
                    {
                        exception = e;
                    }
                    done = true;
                }
            }

            // Reached only after the loop ends; exception is null for a clean stop, otherwise the
            // last error recorded while done was false.
            OnExited(exception);
        }

        /// <summary>
        /// Posted rather than invoked directly, so Exited handlers run on syncContext's thread,
        /// like the other events, and not on the reader thread.
        /// </summary>
        private void OnExited(Exception e)
        {
            syncContext.Post(o =>
                    {
                        Exited?.Invoke(this, e);
                    },
                    null);
        }
    }
}
