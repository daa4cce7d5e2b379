/*
 * Sets a block of unmanaged memory to zero, one byte at a time.
 */
namespace JetBrains.Util.Memory
{
  public static unsafe class MemoryUtil
  {
    public static void ZeroMemory(void* address, uint size)
    {
      var bytes = (byte*) address;
      for (uint i = 0; i < size; i++)
        bytes[i] = 0;
    }
  }
}
