using System.Threading;
using RalvoZo.Data;
using Xunit;

namespace RalvoZo.Tests
{
    public class QueueTests
    {
        [Fact]
        public void Release_WakesEveryBlockedReceiver()
        {
            var queue = new SyncQueue<int>();
            var receivers = new Thread[2];
            for (int i = 0; i < receivers.Length; i++)
            {
                receivers[i] = new Thread(() => { int item = 0; queue.Receive(ref item); }) { IsBackground = true };
                receivers[i].Start();
            }
            // Time for both to block in Receive (Mono does not report a Monitor wait in ThreadState).
            Thread.Sleep(500);

            queue.Release();

            Assert.True(receivers[0].Join(5000) && receivers[1].Join(5000));
        }
    }
}
