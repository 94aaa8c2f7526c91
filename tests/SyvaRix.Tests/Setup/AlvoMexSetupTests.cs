/*
 * Tests the installer's staged relaunch check, the lock on its installation transaction and a full
 * install and uninstall through Main. The constructor points HOME and XDG_DATA_HOME at a fresh
 * temp folder, and Dispose restores both and deletes it. Install results are read from the
 * values.xml files Mono writes for the registry. The transaction tests use
 * RunWhileAnotherThreadHolds: a second thread holds a transaction while the test thread tries to
 * acquire one.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using Xunit;

namespace SyvaRix.Tests.Setup;

// These tests point HOME (Mono's registry) and XDG_DATA_HOME (LocalApplicationData) at a temp
// folder for the whole process, so they run alone.
[CollectionDefinition(nameof(SetupCollection), DisableParallelization = true)]
public class SetupCollection
{
}

[Collection(nameof(SetupCollection))]
public class AlvoMexSetupTests : IDisposable
{
    /// <summary>
    /// This switch is the first argument in every staged-relaunch row, so
    /// TryRelaunchFromLocalStaging treats the call as a staged child.
    /// </summary>
    private const string StageSwitch = "--bralefen-local-staged-v1";
    /// <summary>
    /// This is the exact message of the TimeoutException that Acquire throws while another thread
    /// holds the transaction.
    /// </summary>
    private const string BusyMessage = "另一个演示云帆安装、更新或卸载事务正在进行。请等待其完成后重试。";
    /// <summary>
    /// Both the holder thread and the competing acquires use this timeout, so each busy assertion
    /// waits about 400 ms before the throw.
    /// </summary>
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string home = Path.Combine(Path.GetTempPath(), "alvomex-setup-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor, so these keep the values from before the
    /// redirect, and Dispose puts them back.
    /// </summary>
    private readonly string? savedHome = Environment.GetEnvironmentVariable("HOME");
    private readonly string? savedData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public AlvoMexSetupTests()
    {
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        // Main installs under DataDirectory/AlvoMex, and uninstall is expected to leave
        // DataDirectory/Temp/AlvoMex/InstallerStaging in place but empty.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDirectory);
    }

    private string DataDirectory => Path.Combine(home, "data");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", savedHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedData);
        // The recursive delete also removes the .mono/registry files the install wrote.
        Directory.Delete(home, true);
    }

    [Theory]
    [InlineData(null, "安装器本机暂存凭据缺失。")]
    [InlineData("a1b2c3d4e5f60718293a4b5c6d7e8f90a1b2c3d4e5f60718293a4b5c6d7e8f90", "安装器本机暂存凭据无效。")]
    [InlineData("A1B2C3D4E5F60718293A4B5C6D7E8F90A1B2C3D4E5F60718293A4B5C6D7E8F90", "安装器事务目录超出本机暂存边界。")]
    public void A_staged_child_without_a_valid_token_inside_a_stage_is_refused(string? token, string message)
    {
        // The null row passes only the switch. The other rows add a token and --uninstall. Those
        // two tokens have the same digits in different letter case, and each is expected to give a
        // different message.
        var arguments = token == null ? new[] { StageSwitch } : new[] { StageSwitch, token, "--uninstall" };
        var setup = typeof(AlvoMexSetup).Assembly.Location;

        // ThrowsAny accepts any exception type, so only the message is compared.
        var error = Assert.ThrowsAny<Exception>(() =>
            AlvoMexInstallerLocalStaging.TryRelaunchFromLocalStaging(setup, arguments, out _, out _));

        Assert.Equal(message, error.Message);
        // After the refused relaunch, unpacking the payload must also be refused, so a failed
        // check leaves the process unverified.
        var refused = Assert.Throws<InvalidOperationException>(() => AlvoMexInstallerLocalStaging.CreateLocalPayloadDirectory());
        Assert.Equal("安装器尚未通过本机暂存验证，拒绝解包载荷。", refused.Message);
    }

    [Fact]
    public void A_held_transaction_makes_acquire_report_busy_until_it_is_released()
    {
        // The holder does nothing extra. While it holds, an ordinary Acquire must time out with
        // the busy message.
        RunWhileAnotherThreadHolds(
            transaction => { },
            () => Assert.Equal(BusyMessage, Assert.Throws<TimeoutException>(() => AlvoMexInstallationTransaction.Acquire(Short)).Message));

        // RunWhileAnotherThreadHolds has joined the holder by now, so its transaction is disposed
        // and this Acquire has to succeed. The empty block releases it at once.
        using (AlvoMexInstallationTransaction.Acquire(Short))
        {
        }
    }

    [Fact]
    public void A_reserved_handoff_goes_to_the_cleanup_and_not_to_an_ordinary_acquire()
    {
        AlvoMexInstallationTransaction.HandoffReservation? reservation = null;
        RunWhileAnotherThreadHolds(
            transaction =>
            {
                // The reservation is taken while the transaction is still held. The transaction is
                // then released for the handoff, but the holder stays inside its using block until
                // done is set.
                reservation = transaction.ReserveCleanupHandoff(Short);
                transaction.ReleaseForCleanupHandoff();
            },
            () =>
            {
                // While the reservation is alive, an ordinary Acquire still reports busy, but
                // AcquireCleanupHandoff succeeds. The holderEnd step then disposes the reservation
                // on the holder thread.
                Assert.Equal(BusyMessage, Assert.Throws<TimeoutException>(() => AlvoMexInstallationTransaction.Acquire(Short)).Message);
                AlvoMexInstallationTransaction.AcquireCleanupHandoff(Short).Dispose();
            },
            () => reservation!.Dispose());
    }

    [Fact]
    public void Main_installs_the_payload_with_its_registrations_and_uninstall_removes_them()
    {
        var root = Path.Combine(DataDirectory, "AlvoMex");

        // An empty argument list is the install path, and a return of 0 is the expected success
        // code.
        Assert.Equal(0, AlvoMexSetup.Main(new string[0]));

        var shell = Path.Combine(root, "App", "SyvaRix.exe");
        // The payload lands in two places, App and PptAddIn. The registrations point at the App
        // copy.
        Assert.True(File.Exists(Path.Combine(root, "PptAddIn", "SyvaRix.exe")));
        var runtime = ReadRegistryValues(@"Software\AlvoMex\Runtime");
        Assert.Equal(shell, runtime["ShellExecutablePath"]);
        // The expected hash uses Sha256 below: uppercase hex with no dashes.
        Assert.Equal(Sha256(shell), runtime["ShellExecutableSha256"]);
        Assert.Equal(string.Empty, runtime["ShellSignerThumbprint"]);
        var addIn = ReadRegistryValues(@"Software\Microsoft\Office\PowerPoint\Addins\AlvoMex.PptAddIn");
        // Values come back as the XML element text, so LoadBehavior is compared as the string "3".
        Assert.Equal("3", addIn["LoadBehavior"]);
        Assert.Equal(shell, addIn["ShellExecutablePath"]);

        Assert.Equal(0, AlvoMexSetup.Main(new[] { "--uninstall" }));

        Assert.False(Directory.Exists(root));
        Assert.Empty(ReadRegistryValues(@"Software\AlvoMex\Runtime"));
        Assert.Empty(ReadRegistryValues(@"Software\Microsoft\Office\PowerPoint\Addins\AlvoMex.PptAddIn"));
        // GetFileSystemEntries throws DirectoryNotFoundException for a missing folder, so this
        // line also requires that the staging folder still exists.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(DataDirectory, "Temp", "AlvoMex", "InstallerStaging")));
    }

    // A Mutex belongs to the thread that took it, so the holder is a thread of its own.
    private static void RunWhileAnotherThreadHolds(
        Action<AlvoMexInstallationTransaction> holderStep,
        Action whileHeld,
        Action? holderEnd = null)
    {
        // held tells the test thread that the holder has acquired and run holderStep. done tells
        // the holder to finish.
        using var held = new ManualResetEventSlim();
        using var done = new ManualResetEventSlim();
        var holder = new Thread(() =>
        {
            // Acquire, the release and holderEnd all run on this thread, because the transaction
            // belongs to the thread that took it.
            using (var transaction = AlvoMexInstallationTransaction.Acquire(Short))
            {
                holderStep(transaction);
                held.Set();
                done.Wait();
                holderEnd?.Invoke();
            }
        });
        holder.Start();
        try
        {
            // If the holder is not ready within 5 s, the assertion fails, but finally still
            // releases and joins the holder.
            Assert.True(held.Wait(TimeSpan.FromSeconds(5)));
            whileHeld();
        }
        finally
        {
            // Setting done in finally means a failing whileHeld never leaves the holder blocked.
            // Join makes sure the transaction is disposed before the next step.
            done.Set();
            holder.Join();
        }
    }

    // Mono keeps HKCU in files under $HOME/.mono/registry, one values.xml per key; the child
    // process wrote them, and this process's Registry caches what it once read.
    private Dictionary<string, string> ReadRegistryValues(string subKey)
    {
        // For example, Software\AlvoMex\Runtime maps to
        // .mono/registry/CurrentUser/software/alvomex/runtime/values.xml under home.
        var file = Path.Combine(home, ".mono", "registry", "CurrentUser", subKey.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        // A missing file gives an empty dictionary, which is what the uninstall assertions expect
        // for a removed key.
        return File.Exists(file)
            ? XDocument.Load(file).Root!.Elements("value").ToDictionary(value => (string)value.Attribute("name")!, value => value.Value)
            : new Dictionary<string, string>();
    }

    private static string Sha256(string path)
    {
        using var sha256 = SHA256.Create();
        // BitConverter.ToString gives pairs like "A1-B2". Removing the dashes leaves 64 uppercase
        // hex characters.
        return BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(path))).Replace("-", string.Empty);
    }
}
