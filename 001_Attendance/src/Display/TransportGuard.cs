/*
 * Throws InvalidOperationException when a camera configuration's Transport is set, or unset,
 * contrary to what the caller requires.
 */
using System;
using CamDiscovery;
using CaltaRio.Core;
using Resources;

namespace Display;

public static class TransportGuard {
    public static void RequireNoTransport(CameraConfig config) {
        // Any non-default Transport fails, and both guards throw the same message.
        if (config.Transport != default) {
            throw new InvalidOperationException(Messages.apW());
        }
    }

    public static void RequireTransport(CameraConfig config) {
        if (config.Transport == default) {
            throw new InvalidOperationException(Messages.apW());
        }
    }
}
