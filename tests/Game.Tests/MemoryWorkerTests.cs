using DRAVOLIN.Memory;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class MemoryWorkerTests
    {
        [Fact]
        public void StringAndVectorRoundTrip()
        {
            var worker = new MemoryWorker();
            worker.Write("pilot");
            worker.WriteVec3(new Vector3(1.5f, -2f, 300f));
            worker.SetSeek(0);
            Assert.Equal("pilot", worker.ReadString());
            var v = worker.ReadVec3();
            Assert.Equal(new Vector3(1.5f, -2f, 300f), v);
        }
    }
}
