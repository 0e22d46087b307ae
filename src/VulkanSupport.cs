/*
 * Checks whether a Vulkan device with a compute queue exists by calling the system Vulkan loader
 * through P/Invoke. Detect creates a bare instance and lists physical devices and their queue
 * families with the two-call pattern: first get the count, then fill an array. It returns true at
 * the first family that reports compute. Every negative path goes through Unavailable, which logs
 * the reason and returns false. The finally block destroys any instance that was created.
 */
using System.Runtime.InteropServices;

namespace Brivizo;

public static class VulkanSupport
{
  /// <summary>
  /// Mirrors the native create-info layout field by field, with nint for pointer members; only Type
  /// is set, so no application info, layers or extensions are passed.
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
  /// Mirrors the native queue family properties layout, so the field order and sizes must match;
  /// only Flags and Count are read.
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
  /// The search path is limited to System32, so the loader comes from the system directory; a
  /// missing loader throws DllNotFoundException, which Detect catches.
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
  /// True when the loader creates an instance that has a device with a compute queue, which the
  /// offline engines need. Any failure, a missing loader included, counts as unavailable.
  /// </summary>
  public static bool Detect()
  {
    nint instance = 0;
    try
    {
      // 1 is the structure type of an instance create-info.
      var create = new InstanceCreateInfo { Type = 1 };
      int result = vkCreateInstance(ref create, 0, out instance);
      if (result != 0) return Unavailable($"vkCreateInstance returned {result}");
      uint count = 0;
      // With a null array, the call only writes the device count; zero devices ends the probe
      // early.
      result = vkEnumeratePhysicalDevices(instance, ref count, null);
      if (result != 0 || count == 0) return Unavailable($"no physical device (result {result})");
      var devices = new nint[count];
      // A positive result such as an incomplete fill still counts as success, so only negative
      // codes fail; count may come back smaller, hence Take(count).
      result = vkEnumeratePhysicalDevices(instance, ref count, devices);
      if (result < 0) return Unavailable($"vkEnumeratePhysicalDevices returned {result}");
      foreach (var device in devices.Take((int)count))
      {
        uint families = 0;
        // Same two-call pattern for queue families; this function returns nothing, so there is no
        // result to check.
        vkGetPhysicalDeviceQueueFamilyProperties(device, ref families, null);
        var properties = new QueueFamilyProperties[families];
        vkGetPhysicalDeviceQueueFamilyProperties(device, ref families, properties);
        // 0x2 is the compute bit of the queue flags.
        if (properties.Take((int)families).Any(family => (family.Flags & 0x2) != 0 && family.Count > 0)) return true;
      }
      return Unavailable("no device has a compute queue");
    }
    catch (Exception ex)
    {
      return Unavailable(ex.GetType().Name + ": " + ex.Message);
    }
    finally
    {
      // Runs on every exit, including early returns and exceptions, so a created instance is
      // always released.
      if (instance != 0) vkDestroyInstance(instance, 0);
    }
  }

  /// <summary>
  /// Passes the reason to BuildInfo.WriteLog for engine-runtime.log and returns false, so callers
  /// can return it in one line.
  /// </summary>
  private static bool Unavailable(string reason)
  {
    BuildInfo.WriteLog("engine-runtime.log", "Vulkan support unavailable: " + reason);
    return false;
  }
}
