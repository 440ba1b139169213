/*
 * Runs the worker loop on raw standard input and output with the production handler and returns
 * its exit code; any exception that escapes is reported as one line and returns 3.
 */
using CodeSigner.Core.Worker;
using CodeSigner.Worker;
using CodeSigner.Windows;
using System;
using System.Threading;
using System.Threading.Tasks;

internal class Program {
    private static async Task<int> Main(string[] args) {
        try {
            return await WorkerProtocolHost.RunLoopAsync(
                Console.OpenStandardInput(),
                Console.OpenStandardOutput(),
                new ProductionSigningWorkerCommandHandler(),
                CancellationToken.None);
        } catch (Exception ex) {
            // Prints only the type name and HRESULT, not the message, with the HRESULT as eight
            // hex digits: for example, -2147024891 prints as 0x80070005.
            Console.Error.WriteLine($"worker_unhandled={ex.GetType().Name};hresult=0x{ex.HResult:X8}");
            return 3;
        }
    }
}
