/*
 * Runs a one-shot worker whose arguments are the operation, the SDK root folder and an output file
 * path, and writes its result there as JSON. "discovery" runs a six-second scan and saves the
 * devices it finds. "provision" reads a VendorProvisionRequest from standard input, then activates
 * a device or changes its network settings. Failures write an error code with exception detail and
 * return 1. Fewer than three arguments returns 2 and writes nothing.
 */
using System.Text.Json;
using CaltaRio.Sdk;

internal static class Program {
    private static int Main(string[] args) {
        if (args.Length < 3) return 2;
        var operation = args[0];
        var sdkRoot = Path.GetFullPath(args[1]);
        var output = Path.GetFullPath(args[2]);
        // The folder is created before the try block so the error branch can also write its file.
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        try {
            var sdk = operation.Equals("discovery", StringComparison.OrdinalIgnoreCase) ||
                operation.Equals("provision", StringComparison.OrdinalIgnoreCase);
            using var discovery = new CaltaRio.Sdk.HikSadpDiscovery(sdkRoot, sdk);
            if (operation.Equals("discovery", StringComparison.OrdinalIgnoreCase)) {
                var devices = discovery.Discover(TimeSpan.FromSeconds(6), CancellationToken.None);
                File.WriteAllText(output, JsonSerializer.Serialize(devices));
                // Exit ends the process here with code 0, so the return below is not reached.
                Environment.Exit(0);
            } else if (operation.Equals("provision", StringComparison.OrdinalIgnoreCase)) {
                var request = JsonSerializer.Deserialize<VendorProvisionRequest>(Console.In.ReadToEnd())
                    ?? throw new InvalidDataException("SDK_PROVISION_REQUEST_INVALID");
                // Request operations match case-sensitively, unlike the command-line operation.
                if (request.Operation == "activate") discovery.Activate(request.Device, request.Password);
                else if (request.Operation == "network") discovery.ModifyNetwork(request.Device, request.Password, request.IpAddress, request.SubnetMask, request.Gateway, request.Dhcp);
                else throw new InvalidOperationException("SDK_PROVISION_OPERATION_INVALID");
                File.WriteAllText(output, JsonSerializer.Serialize(new { ok = true }));
                Environment.Exit(0);
            } else throw new InvalidOperationException("SDK_SADP_WORKER_OPERATION_INVALID");
            return 0;
        } catch (Exception ex) {
            // An InvalidOperationException's message becomes the error code, while any other
            // exception, including a null request, maps to SDK_SADP_WORKER_FAILED.
            var code = ex is InvalidOperationException ? ex.Message : "SDK_SADP_WORKER_FAILED";
            // Discovery errors omit the ok field that provision results carry.
            if (operation.Equals("discovery", StringComparison.OrdinalIgnoreCase))
                File.WriteAllText(output, JsonSerializer.Serialize(new { error = code, detail = ex.ToString() }));
            else File.WriteAllText(output, JsonSerializer.Serialize(new { ok = false, error = code, detail = ex.ToString() }));
            return 1;
        }
    }
}
