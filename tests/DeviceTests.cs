using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ScriptAutoClicker.Tests
{
    // Job 12 through the device stand-in (stubs/device): the key-state file named by
    // SAC_KEYSTATE holds the keys, the cursor lives in the library. Tests that set the variable
    // share one collection, so they never run at the same time.
    [Collection("SAC_KEYSTATE")]
    public class DeviceTests
    {
        [Fact]
        public void DeviceOperatorsMoveReadMouseAndReadKey()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sac_dev_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string keys = Path.Combine(dir, "keys"), main = Path.Combine(dir, "main.sac");
            var state = new byte[256];
            state[65] = 0x80;
            File.WriteAllBytes(keys, state);
            File.WriteAllText(main, "MousePos 10 20\nGetMousePos x y\nGetKey 65 k\nGetKey 66 n\nOutput x\nOutput y\nOutput k\nOutput n\n");
            Environment.SetEnvironmentVariable("SAC_KEYSTATE", keys);
            try
            {
                var scr = new StmParser.Script(main);
                var lines = new List<string>();
                scr.Output += lines.Add;
                scr.Execute();
                Assert.Equal(new[] { "10", "20", "1", "0" }, lines);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SAC_KEYSTATE", null);
                Directory.Delete(dir, true);
            }
        }
    }
}
