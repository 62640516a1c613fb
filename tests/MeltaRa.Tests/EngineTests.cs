/*
 * Tests the engine's SIM reading, key-file parsing and device-info defaults, AppResult's error
 * texts and the time-stamping trace listeners. xUnit makes a new instance per test, so the
 * constructor's Harness.Reset runs before each test, and tests needing another modem state call
 * Reset again. Files go under Harness.LocalData.
 */
using System.IO;
using System.Threading.Tasks;
using MeltaRa.Diagnostics;
using MeltaRa.Model;
using MeltaRa.Utils;
using MeltaRa.ViewModel;
using Windows.Storage;
using Xunit;

namespace MeltaRa.Tests
{
    public class EngineTests
    {
        public EngineTests()
        {
            Harness.Reset();
        }

        [Fact]
        public async Task Start_reads_the_iccid_or_reports_no_modem_or_sim()
        {
            // The modem gives the ICCID with a trailing F, and the engine must report it without
            // that F.
            Harness.Reset(Harness.Iccid + "F");
            var (_, read) = await Harness.StartEngine();
            Assert.Equal(AppResult.Code.Ok, read.Result);
            Assert.Equal(Harness.Iccid, read.Iccid);
            Assert.False(read.IsAlreadyActivated);

            // A null ICCID must read as no modem, an empty one as a modem without a SIM.
            Harness.Reset(null);
            Assert.Equal(AppResult.Code.NoModem, (await Harness.StartEngine()).Item2.Result);

            Harness.Reset("");
            Assert.Equal(AppResult.Code.NoSim, (await Harness.StartEngine()).Item2.Result);
        }

        /// <summary>
        /// Overwrites keyfile.json with the text and returns the engine's code for it.
        /// </summary>
        static async Task<AppResult.Code> ParseKeyFile(Engine engine, string text)
        {
            string path = Path.Combine(Harness.LocalData, "keyfile.json");
            File.WriteAllText(path, text);
            return await engine.ParseKeyFileAsync(await StorageFile.GetFileFromPathAsync(path));
        }

        [Fact]
        public async Task Key_file_needs_json_with_key_and_secret()
        {
            var engine = new Engine();
            Assert.Equal(AppResult.Code.Ok, await ParseKeyFile(engine, "{\"key\":\"file-key\",\"secret\":\"file-secret\"}"));
            Assert.Equal("file-key", engine.Key);
            Assert.Equal("file-secret", engine.Secret);

            // Valid JSON with an empty secret gives WrongJsonContent; text that is not JSON gives
            // InvalidFileFormat.
            Assert.Equal(AppResult.Code.WrongJsonContent, await ParseKeyFile(engine, "{\"key\":\"file-key\",\"secret\":\"\"}"));
            Assert.Equal(AppResult.Code.InvalidFileFormat, await ParseKeyFile(engine, "key=file-key"));
        }

        [Fact]
        public void Device_info_takes_installer_ini_defaults_only_where_nothing_is_stored()
        {
            // installer.ini holds JSON; the typed Vendor stays, while the empty Model and the
            // unset Name take the file's values.
            File.WriteAllText(Path.Combine(Harness.LocalData, "installer.ini"),
                "{\"BaseUrl\":\"https://elsewhere.example\",\"Vendor\":\"Ini vendor\",\"Model\":\"Ini model\",\"Name\":\"Ini name\"}");
            var engine = new Engine();
            engine.Vendor = "Typed vendor";
            engine.Model = "";

            engine.UpdateDeviceInfo();

            Assert.Equal("Typed vendor", engine.Vendor);
            Assert.Equal("Ini model", engine.Model);
            Assert.Equal("Ini name", engine.Name);
            // The file's BaseUrl must not change the one Config gives.
            Assert.Equal("https://api.connect-service.example", new Config().BaseUrl);
        }

        [Fact]
        public void Error_texts_prefer_the_server_code_and_fall_back_to_the_default()
        {
            // The server field device.model must show as (Model) in the message.
            var tooLong = AppResult.GetErrorMessage(AppResult.Code.ServerError, new ApiError { Field = "device.model", Code = "maxSize.exceeded" });
            Assert.Equal(("Value too long", "A device detail is longer than the connect service allows (Model)"), tooLong);

            Assert.Equal(("Error", "An unexpected error occurred."), AppResult.GetErrorMessage(AppResult.Code.Ok));
        }

        [Fact]
        public void Log_listeners_write_a_time_stamp_before_the_text()
        {
            // Anchored, so only the stamp, one space and the text may appear, plus a final line
            // break that $ allows.
            const string stamped = @"^\d{2}-\d{2}-\d{4} \d{2}:\d{2}:\d{2}\.\d{7} hello$";
            string path = Path.Combine(Harness.LocalData, "test.log");
            // Deleted first because the file is opened for append; File.Delete does nothing when
            // it is missing.
            File.Delete(path);
            using (var file = new DateTimeTextWriterTraceListener(File.Open(path, FileMode.Append), "file"))
            {
                file.Write("hello");
                file.Flush();
            }
            Assert.Matches(stamped, File.ReadAllText(path));

            var console = new StringWriter();
            new DateTimeConsoleTraceListener(console, "console").Write("hello");
            Assert.Matches(stamped, console.ToString());
        }
    }
}
