/*
 * Runs a command-line tool through cmd.exe as a single-round agent: the requirement, with any
 * system prompt placed before it, is written to the child's standard input, and each stdout line
 * is streamed to the callbacks and collected as the final output. Arguments and environment come
 * from the provider config, and per-call options can override the model. Cancellation ends the
 * whole process tree. The exit state decides whether StopReason is "completed", "cancelled" or
 * "error", and stderr text is reported only for a nonzero exit.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Agent
{
    public class ClaudeSdkProvider : IAgentProvider
    {
        private readonly AgentProviderConfig providerConfig;

        public ClaudeSdkProvider(AgentProviderConfig providerConfig)
        {
            // A null config falls back to the default settings, so providerConfig is never null in
            // the later methods that read it.
            this.providerConfig = providerConfig ?? AgentProviderConfig.CreateClaudeDefault();
        }

        public async Task<AgentRunResult> ExecuteAsync(string requirement, AgentProviderExecutionOptions options, AgentRunnerCallbacks callbacks, CancellationToken cancellationToken)
        {
            var result = new AgentRunResult();
            // The whole run counts as one round, which is why every return path after a successful
            // start sets RoundsUsed to 1.
            callbacks?.OnRoundStart?.Invoke(1);
            var finalText = new StringBuilder();
            var errorText = new StringBuilder();

            string prompt = BuildPrompt(requirement, options?.SystemPrompt);
            string argsLine = BuildCommandArgs(options?.Model);

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = argsLine,
                    WorkingDirectory = Environment.CurrentDirectory,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                }
            };
            ApplyProviderEnvironment(process.StartInfo);

            process.OutputDataReceived += (s, e) =>
            {
                // Empty lines are skipped, so blank lines in the tool's output reach neither
                // finalText nor OnTextChunk. Each kept line gets its newline back before it is
                // appended.
                if (string.IsNullOrEmpty(e.Data)) return;
                var line = e.Data + Environment.NewLine;
                finalText.Append(line);
                callbacks?.OnTextChunk?.Invoke(line);
            };
            process.ErrorDataReceived += (s, e) =>
            {
                // Stderr is only buffered, never streamed. It is used only to build the error
                // message for a nonzero exit code.
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                var line = e.Data.Trim();
                errorText.AppendLine(line);
            };

            try
            {
                if (!process.Start())
                {
                    result.StopReason = "error";
                    callbacks?.OnError?.Invoke("Failed to start Claude process.");
                    return result;
                }

                // Async reading starts before stdin is written, so a large output cannot fill the
                // pipe while the prompt is still being sent.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // A UTF-8 encoder without a BOM is used, and the bytes go straight to the base
                // stream, so the child receives exactly the prompt bytes with no preamble.
                var promptBytes = new UTF8Encoding(false).GetBytes(prompt ?? string.Empty);
                await process.StandardInput.BaseStream.WriteAsync(promptBytes, 0, promptBytes.Length);
                // Closing stdin gives the child end of input. Without it the child could wait for
                // more input and never exit.
                process.StandardInput.Close();

                // The registration is disposed after the wait, so a cancellation that arrives
                // later cannot try to kill a process that has already been disposed.
                using (cancellationToken.Register(() => TryKill(process)))
                {
                    // The no-timeout WaitForExit also waits for the redirected async streams to
                    // reach end of file, so finalText and errorText are complete after this line.
                    await Task.Run(() => process.WaitForExit());
                }

                // A cancelled run keeps whatever output was collected before the kill, even if the
                // process then exited with a nonzero code.
                if (cancellationToken.IsCancellationRequested)
                {
                    result.StopReason = "cancelled";
                    result.RoundsUsed = 1;
                    result.FinalOutput = finalText.ToString();
                    return result;
                }

                if (process.ExitCode != 0)
                {
                    var stderr = errorText.ToString().Trim();
                    if (stderr.Length == 0)
                    {
                        // If stderr held nothing, OnError still gets a message; for example, exit
                        // code 2 gives "Claude process exited with code 2.".
                        stderr = $"Claude process exited with code {process.ExitCode}.";
                    }
                    result.StopReason = "error";
                    result.RoundsUsed = 1;
                    result.FinalOutput = finalText.ToString();
                    callbacks?.OnError?.Invoke(stderr);
                    return result;
                }

                result.StopReason = "completed";
                result.RoundsUsed = 1;
                result.FinalOutput = finalText.ToString();
                return result;
            }
            catch (OperationCanceledException)
            {
                result.StopReason = "cancelled";
                result.RoundsUsed = 1;
                result.FinalOutput = finalText.ToString();
                return result;
            }
            catch (Exception ex)
            {
                result.StopReason = "error";
                result.RoundsUsed = 1;
                result.FinalOutput = finalText.ToString();
                callbacks?.OnError?.Invoke(ex.Message);
                return result;
            }
            finally
            {
                process.Dispose();
            }
        }

        private static void TryKill(Process process)
        {
            try
            {
                // HasExited throws once the process is disposed or was never started. The outer
                // catch absorbs that, and any failure to kill.
                if (process != null && !process.HasExited)
                {
                    // cmd.exe starts the tool as a child, so the whole tree is ended first.
                    try
                    {
                        using (var killer = Process.Start(new ProcessStartInfo
                        {
                            FileName = "taskkill",
                            Arguments = "/T /F /PID " + process.Id,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }))
                        {
                            killer?.WaitForExit();
                        }
                    }
                    catch
                    {
                    }
                    // Kill runs even after taskkill, as a second step that works if taskkill could
                    // not be started.
                    process.Kill();
                }
            }
            catch
            {
            }
        }

        private string BuildPrompt(string requirement, string systemPrompt)
        {
            var builder = new StringBuilder();
            // For system prompt "  Be brief " and requirement "Fix", the result is "Be brief", a
            // blank line, then "Fix".
            if (!string.IsNullOrWhiteSpace(systemPrompt))
            {
                builder.AppendLine(systemPrompt.Trim());
                builder.AppendLine();
            }
            builder.Append(requirement ?? string.Empty);
            return builder.ToString();
        }

        private string BuildCommandArgs(string model)
        {
            var args = new StringBuilder();
            args.Append("/d /c claude --print");

            // The per-call model wins over the configured one. For example, an empty option with
            // config model m1 gives /d /c claude --print --model "m1"; /d skips cmd.exe AutoRun
            // commands.
            var effectiveModel = string.IsNullOrWhiteSpace(model) ? providerConfig.Model : model;
            if (!string.IsNullOrWhiteSpace(effectiveModel))
            {
                args.Append(" --model ");
                args.Append(QuoteArg(effectiveModel.Trim()));
            }

            return args.ToString();
        }

        private void ApplyProviderEnvironment(ProcessStartInfo startInfo)
        {
            if (!string.IsNullOrWhiteSpace(providerConfig.ApiKey))
            {
                // Setting EnvironmentVariables starts from a copy of this process's environment,
                // so only these keys are overridden for the child.
                startInfo.EnvironmentVariables["ANTHROPIC_API_KEY"] = providerConfig.ApiKey.Trim();
            }

            if (!string.IsNullOrWhiteSpace(providerConfig.BaseUrl))
            {
                // The same trimmed URL is written under both variable names.
                var normalized = providerConfig.BaseUrl.Trim();
                startInfo.EnvironmentVariables["ANTHROPIC_BASE_URL"] = normalized;
                startInfo.EnvironmentVariables["ANTHROPIC_API_URL"] = normalized;
            }
        }

        private static string QuoteArg(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                // An empty value still yields a quoted empty argument, so the option keeps its
                // argument slot.
                return "\"\"";
            }

            // cmd.exe ignores backslash escapes, so quotes and variable markers are dropped
            return "\"" + value.Replace("\"", string.Empty).Replace("%", string.Empty) + "\"";
        }
    }
}
