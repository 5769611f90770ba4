/*
 * Tests for the WDLog Logger, which takes its settings from a NameValueCollection passed to its
 * constructor. Each test writes to its own log folder, named by a new GUID, and deletes that
 * folder at the end, so runs never see each other's files.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using WDLog;
using Xunit;

namespace WDTransport.Tests
{
    public class LoggerTests
    {
        private static Logger Create(string type)
        {
            // With LogFileMaxSize set to 1, two entries of 614,400 characters each are enough to
            // start a new file in the first test.
            var settings = new NameValueCollection
            {
                { "AppName", Path.Combine("WDLogTests", Guid.NewGuid().ToString("N")) },
                { "LogType", type },
                { "LogFileName", "Test.log" },
                { "LogFileMaxSize", "1" }
            };
            return new Logger(settings);
        }

        [Fact]
        public void WritesEntriesUnderTheCommonFolderAndStartsANewFilePastTheLimit()
        {
            Logger logger = Create("txt");
            Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), logger.LogFilePath);
            logger.LogError("first", "Tests", new InvalidOperationException("boom"));
            // The log is flushed before reading so that buffered entries are on disk.
            logger.FlushLog();
            string text = File.ReadAllText(logger.LogFilePath);
            Assert.Contains("ERROR\tTests\tfirst", text);
            Assert.Contains("boom", text);

            string big = new string('x', 600 * 1024);
            logger.Log(big);
            logger.Log(big);
            logger.LogWarning("after");
            // Past the limit, the old content is kept in a file ending in .1, and the current file
            // holds the later warning but not the first error.
            Assert.True(File.Exists(logger.LogFilePath + ".1"));
            Assert.Contains("WARNING", File.ReadAllText(logger.LogFilePath));
            Assert.DoesNotContain("first", File.ReadAllText(logger.LogFilePath));
            Directory.Delete(Path.GetDirectoryName(logger.LogFilePath), true);
        }

        [Fact]
        public void XmlEntriesNameTheCallerWhenNoLocationIsGiven()
        {
            Logger logger = Create("xml");
            // No location is passed, so the entry must name the calling test method, and the angle
            // brackets in the message must be XML-escaped.
            logger.Log("hello <there>");
            string text = File.ReadAllText(logger.LogFilePath);
            Assert.Contains("Level=\"INFO\"", text);
            Assert.Contains("XmlEntriesNameTheCallerWhenNoLocationIsGiven", text);
            Assert.Contains("hello &lt;there&gt;", text);
            Directory.Delete(Path.GetDirectoryName(logger.LogFilePath), true);
        }
    }
}
