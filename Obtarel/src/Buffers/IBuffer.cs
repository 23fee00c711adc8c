/*
 * Disposable byte buffers obtained from a manager that takes a minimum size.
 */
namespace Obtarel.Buffers
{
  public interface IBuffer : System.IDisposable
  {
    byte[] Bytes { get; }
  }

  public interface IBufferManager
  {
    IBuffer GetBuffer(int minimumSize);
  }
}
