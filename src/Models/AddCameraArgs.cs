/*
 * Immutable record holding a camera's path, backend, name, optional handle and audio endpoint.
 */
using System;

namespace DralaFen.App.Models {
    public sealed record AddCameraArgs(string DevicePath, CameraBackend Backend,
    string DeviceName, Guid? Handle,
     string? AudioEndpointId = null, string? AudioDeviceName = null);
}
