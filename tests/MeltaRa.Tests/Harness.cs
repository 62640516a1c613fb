using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using MeltaRa.Utils;
using MeltaRa.ViewModel;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeltaRa.Tests
{
    /// <summary>
    /// Drives Engine the way MainPage does: each call starts a job and awaits the event that ends it.
    /// All tests share one LocalApplicationData folder, made before anything reads it.
    /// </summary>
    static class Harness
    {
        public const string Iccid = "8944500102198304826";
        public const string Key = "test-key";
        public const string Secret = "test-secret";

        public static readonly string LocalData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);

        [ModuleInitializer]
        internal static void CreateLocalData()
        {
            Directory.CreateDirectory(LocalData);
        }

        /// <summary>
        /// Clears the app's settings, its vault and installer.ini, and puts a SIM with that ICCID
        /// in the modem (null: no modem).
        /// </summary>
        public static void Reset(string simIccid = Iccid)
        {
            foreach (string name in new[] { "LocalSettings.json", "PasswordVault.json", "installer.ini" })
            {
                File.Delete(Path.Combine(LocalData, name));
            }
            Environment.SetEnvironmentVariable("MODEM_SIM_ICCID", simIccid);
        }

        static async Task<T> Next<T>(Action<EventHandler<T>> subscribe, Action start)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            subscribe((sender, e) => done.TrySetResult(e));
            start();
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }

        public static Task<EngineReadIccidEventArgs> ReadIccid(Engine engine)
        {
            return Next<EngineReadIccidEventArgs>(h => engine.ReadIccidResponseHandler += h, engine.ReadIccid);
        }

        public static async Task<AppResult.Code> Authenticate(Engine engine, string secret = Secret)
        {
            engine.Key = Key;
            engine.Secret = secret;
            return (await Next<EngineAuthResponseEventArgs>(h => engine.EngineAuthResponseHandler += h, engine.Authenticate)).Result;
        }

        public static Task<EngineResultEventArgs> Run(Engine engine, Action start)
        {
            return Next<EngineResultEventArgs>(h => engine.EngineResponseHandler += h, start);
        }

        /// <summary>
        /// A new Engine that has read the SIM, as MainPage starts it.
        /// </summary>
        public static async Task<(Engine, EngineReadIccidEventArgs)> StartEngine()
        {
            var engine = new Engine();
            return (engine, await ReadIccid(engine));
        }

        /// <summary>
        /// Sign-in, device info and activation, as the wizard's pages run them.
        /// </summary>
        public static async Task<EngineResultEventArgs> Activate(Engine engine, string serialNumber = "SN-0001")
        {
            Assert.Equal(AppResult.Code.Ok, await Authenticate(engine));
            engine.UpdateDeviceInfo();
            engine.Vendor = "Vendor";
            engine.Model = "Model";
            engine.SerialNumber = serialNumber;
            return await Run(engine, engine.StartActivation);
        }

        /// <summary>
        /// The connect service stand-in with one account that holds the SIM.
        /// </summary>
        public static async Task<WebApplication> StartService(params string[] args)
        {
            var app = ConnectService.Program.Build([$"--Accounts:0:Key={Key}", $"--Accounts:0:Secret={Secret}", $"--Accounts:0:Iccids:0={Iccid}", .. args]);
            await app.StartAsync();
            return app;
        }
    }
}
