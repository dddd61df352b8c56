using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AcCloudRender.Tests
{
    // Starts the stand-in Nitrogen server on a free loopback port, and stops it after the tests
    public sealed class NitrogenServerFixture : IDisposable
    {
        /// <summary>
        /// These values must equal what the tests give OAuthClientBase, or the server answers every
        /// request with 401.
        /// </summary>
        public const string ConsumerKey = "test-key";
        public const string ConsumerSecret = "test-secret";
        public const string Token = "test-token";
        public const string TokenSecret = "test-token-secret";

        private Process mServer;

        public string ServiceUrl { get; private set; }

        public NitrogenServerFixture()
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "NitrogenServer.dll"));
            // Port 0 lets the operating system choose a free port, and the port actually used is
            // known only from the server's output.
            start.ArgumentList.Add("--urls=http://127.0.0.1:0");
            start.ArgumentList.Add("--OAuth:ConsumerKey=" + ConsumerKey);
            start.ArgumentList.Add("--OAuth:ConsumerSecret=" + ConsumerSecret);
            start.ArgumentList.Add("--OAuth:Token=" + Token);
            start.ArgumentList.Add("--OAuth:TokenSecret=" + TokenSecret);

            // The server prints the address it bound; its output is read to the end so that it never blocks
            var listening = new TaskCompletionSource<string>();
            mServer = new Process { StartInfo = start };
            mServer.OutputDataReceived += (sender, e) =>
            {
                // Null Data means the server closed its output; TrySet lets only the first outcome
                // count.
                var match = Regex.Match(e.Data ?? "", @"Now listening on: (http://\S+)");
                if (e.Data == null)
                    listening.TrySetException(new InvalidOperationException("The stand-in Nitrogen server exited."));
                else if (match.Success)
                    listening.TrySetResult(match.Groups[1].Value);
            };
            mServer.Start();
            mServer.BeginOutputReadLine();
            // If the server exited first, Wait throws the stored exception wrapped in an
            // AggregateException, so construction fails in that case too.
            if (!listening.Task.Wait(TimeSpan.FromSeconds(60)))
            {
                Dispose();
                throw new TimeoutException("The stand-in Nitrogen server did not start.");
            }
            ServiceUrl = listening.Task.Result;
        }

        public void Dispose()
        {
            // Kill(true) also ends any child processes of the server.
            mServer.Kill(true);
            mServer.WaitForExit();
            mServer.Dispose();
        }
    }
}
