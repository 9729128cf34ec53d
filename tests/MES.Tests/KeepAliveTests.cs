/*
 * Tests the keep-alive job and the OPC UA manager's typed read against a TestLine. In the first
 * test the line raises the flag and the MES must write it back to False.
 */
using MES.Jobs;
using Opc.UaFx;

namespace MES.Tests;

public class KeepAliveTests
{
   private const string KeepAlive = "dataGlobalMESData.bKeepAlive";

   [Fact]
   public void TheMesResetsTheKeepAliveFlagThatTheLineRaises()
   {
      using var line = new TestLine(context => new KeepAliveJob(context));
      // The watchdog writes once right after the connection, having never written before.
      line.WaitForWrite(KeepAlive + " = False");
      // Forgets the start-up write, so the wait below can only be met by the write that answers
      // the raised flag.
      line.ClearWrites();

      line.Set(KeepAlive, true);

      line.WaitForWrite(KeepAlive + " = False");
      Assert.Equal("False", line.Get(KeepAlive));
   }

   [Fact]
   public void TryReadNodeValue_FailsForATagOfAnotherType()
   {
      using var line = new TestLine();
      var tag = new OpcNodeId("\"dataGlobalMESData\".\"bKeepAlive\"", 3);
      // Waits up to ten seconds for the manager to report a connection before reading.
      SpinWait.SpinUntil(() => line.Context.OpcUaManager.Connected, TimeSpan.FromSeconds(10));

      // The flag is read as a string although the line holds it as a Boolean, so the read must
      // fail with an error that names the node id.
      Assert.False(line.Context.OpcUaManager.TryReadNodeValue(tag, out string _, out string error));
      Assert.Contains(tag.ToString(), error);
   }
}
