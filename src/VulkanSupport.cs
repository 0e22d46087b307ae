using System.Runtime.InteropServices;

namespace Brivizo;

/// <summary>
/// Checks for Vulkan by calling the system loader directly, with no wrapper library.
/// </summary>
public static class VulkanSupport
{
  /// <summary>
  /// Field order and sizes must match the native create-info struct exactly, since it is passed by
  /// reference.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct InstanceCreateInfo
  {
    public uint Type;
    public nint Next;
    public uint Flags;
    public nint Application;
    public uint LayerCount;
    public nint Layers;
    public uint ExtensionCount;
    public nint Extensions;
  }

  /// <summary>
  /// Layout must match the native queue family struct, six 32-bit fields, for the array marshalling
  /// to be correct.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct QueueFamilyProperties
  {
    public uint Flags;
    public uint Count;
    public uint TimestampBits;
    public uint TransferWidth;
    public uint TransferHeight;
    public uint TransferDepth;
  }

  /// <summary>
  /// Loading is limited to System32 so a copy of the loader next to the app is not picked up.
  /// </summary>
  [DllImport("vulkan-1.dll", ExactSpelling = true)]
  [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern int vkCreateInstance(ref InstanceCreateInfo create, nint allocator, out nint instance);

  [DllImport("vulkan-1.dll", ExactSpelling = true)]
  [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern void vkDestroyInstance(nint instance, nint allocator);

  [DllImport("vulkan-1.dll", ExactSpelling = true)]
  [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern int vkEnumeratePhysicalDevices(
    nint instance, ref uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] nint[]? devices);

  [DllImport("vulkan-1.dll", ExactSpelling = true)]
  [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
  private static extern void vkGetPhysicalDeviceQueueFamilyProperties(
    nint device, ref uint count,
    [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] QueueFamilyProperties[]? families);

  /// <summary>
  /// Logs the reason and returns false so callers can write return Unavailable(...) in one line.
  /// </summary>
  private static bool Unavailable(string reason)
  {
    BuildInfo.WriteLog("engine-runtime.log", "Vulkan support unavailable: " + reason);
    return false;
  }
}
