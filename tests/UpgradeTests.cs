/*
 * Runs firmware upgrades end to end through the shared DeviceUpgradeController. It covers headsets
 * through either dongle, the dongle itself through the HidDfu library, and how the controller
 * handles single OTA frames. A headset upgrade follows a fixed order: IsUpgrade, then EnterOTAMode
 * on the dongle behind the headset, then setting UpgradeFileData, then StartUpgrade. The outcome
 * comes back only through UpgradeProgressEvent, which is collected into _progress under a lock;
 * the tests wait for the first event whose code is not IN_PROGRESS. The controller is a single
 * instance, so each test instance subscribes in its constructor and unsubscribes when disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.OTA;
using Lordario.Protocal.Stubs;
using Xunit;
using static Lordario.Protocal.Tests.StubWorld;

namespace Lordario.Protocal.Tests;

/// <summary>
/// Firmware upgrades as a caller runs them: IsUpgrade, EnterOTAMode, UpgradeFileData,
/// StartUpgrade, UpgradeProgressEvent.
/// </summary>
public class UpgradeTests : IDisposable
{
    private readonly StubWorld _world = new StubWorld();

    private readonly List<UpgradeProgressEventParam> _progress = new List<UpgradeProgressEventParam>();

    private readonly DeviceUpgradeController _controller = DeviceUpgradeController.Instance;

    public UpgradeTests()
    {
        // The controller outlives each test, so this handler is removed again in Dispose to keep
        // later tests' events out of this list.
        _controller.UpgradeProgressEvent += OnProgress;
    }

    public void Dispose()
    {
        _controller.UpgradeProgressEvent -= OnProgress;
        _world.Dispose();
    }

    private void OnProgress(object sender, UpgradeProgressEventParam e)
    {
        lock (_progress) _progress.Add(e);
    }

    private UpgradeProgressEventParam[] Progress()
    {
        // Returns a copy taken under the lock, so callers can enumerate it while events keep
        // arriving.
        lock (_progress) return _progress.ToArray();
    }

    /// <summary>
    /// Builds a repeatable image whose bytes vary with position, so a missing or misplaced byte
    /// makes the installed image differ.
    /// </summary>
    private static byte[] Image(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 256)).ToArray();

    private void StartHeadsetUpgrade(IHeadset headset, byte[] image)
    {
        // The headset's Proxy is the dongle it is connected through; OTA mode is entered there for
        // this headset's address before the controller starts.
        IDongle dongle = (IDongle)headset.Proxy;
        Assert.True(headset.IsUpgrade());
        dongle.EnterOTAMode(headset.MacByte);
        _controller.UpgradeFileData = image;
        Assert.True(_controller.StartUpgrade(headset, dongle));
    }

    private UpgradeProgressEventParam WaitForEnd(int seconds = 120)
    {
        // Waits up to the given seconds, then returns the first event whose code is not
        // IN_PROGRESS.
        Until(() => Progress().Any(p => p.ErrorCode != UpgradeErrorCode.IN_PROGRESS), seconds);
        return Progress().First(p => p.ErrorCode != UpgradeErrorCode.IN_PROGRESS);
    }

    private void AssertRisesToSuccess(string name)
    {
        UpgradeProgressEventParam[] progress = Progress();
        // The last event must be SUCCESS at 100 with the device's name. Every earlier event must
        // be IN_PROGRESS, the first at 2 and the last at 99, and the percentages must never go
        // down.
        Assert.Equal((UpgradeErrorCode.SUCCESS, 100, name), (progress.Last().ErrorCode, progress.Last().UpgradeProgress, progress.Last().ProductName));
        int[] steps = progress.SkipLast(1).Select(p => p.UpgradeProgress).ToArray();
        Assert.All(progress.SkipLast(1), p => Assert.Equal(UpgradeErrorCode.IN_PROGRESS, p.ErrorCode));
        Assert.Equal((2, 99), (steps.First(), steps.Last()));
        Assert.Equal(steps.OrderBy(s => s), steps);
    }

    [Fact]
    public void OpenComm2HSDUpgradesThroughLoop110WithProtocolV2()
    {
        // OpenComm2HSD through Loop110 is expected to take the V2 protocol. The whole image must
        // arrive unchanged, and the dongle must leave OTA mode afterwards.
        StubLoop110 dongle = _world.PlugLoop110();
        var stub = new StubOpenComm2HSD(NewMac());
        IHeadset headset = ConnectAndWait(dongle, stub);
        byte[] image = Image(3000);

        StartHeadsetUpgrade(headset, image);

        Assert.Equal(UpgradeErrorCode.SUCCESS, WaitForEnd().ErrorCode);
        AssertRisesToSuccess(headset.Name);
        Assert.Equal(image, stub.InstalledImage);
        Until(() => !dongle.OtaMode);
    }

    [Fact]
    public void OpenMeetUpgradesThroughLoop120WithProtocolV3()
    {
        StubLoop120 dongle = _world.PlugLoop120();
        var stub = StubReportHeadset.OpenMeet(NewMac());
        IHeadset headset = ConnectAndWait(dongle, stub);
        byte[] image = Image(4000);

        StartHeadsetUpgrade(headset, image);

        Assert.Equal(UpgradeErrorCode.SUCCESS, WaitForEnd().ErrorCode);
        AssertRisesToSuccess(headset.Name);
        Assert.Equal(image, stub.InstalledImage);
        // After the upgrade the dongle leaves OTA mode and closes link 0x1101 to the headset.
        Until(() => !dongle.OtaMode && !stub.SppLinks.Contains(0x1101));
    }

    [Fact]
    public void AnImageThatFailsTheMd5CheckEndsInFailed()
    {
        StubLoop120 dongle = _world.PlugLoop120();
        var stub = StubReportHeadset.OpenComm2HC(NewMac());
        IHeadset headset = ConnectAndWait(dongle, stub);
        // The stub corrupts the data it receives, so the MD5 check fails, nothing is installed and
        // the controller is no longer marked as upgrading.
        stub.CorruptOtaData = true;

        StartHeadsetUpgrade(headset, Image(2000));

        Assert.Equal(UpgradeErrorCode.FAILED, WaitForEnd().ErrorCode);
        Assert.Null(stub.InstalledImage);
        Assert.False(_controller.IsHeadsetStartUpgrade);
    }

    [Fact]
    public void LosingTheSppLinkMidTransferEndsInDongleDisconnected()
    {
        StubLoop120 dongle = _world.PlugLoop120();
        var stub = StubReportHeadset.OpenComm2HC(NewMac());
        IHeadset headset = ConnectAndWait(dongle, stub);
        // The drop is started on another task, so it does not run inside the progress event. The
        // 30000-byte image keeps the transfer going past 10 %.
        _controller.UpgradeProgressEvent += (sender, e) =>
        {
            if (e.UpgradeProgress == 10) Task.Run(stub.DropSpp);
        };

        StartHeadsetUpgrade(headset, Image(30000));

        // Losing the link mid-transfer must end in DONGLE_DISCONNECTED and clear the upgrading
        // flag.
        Assert.Equal(UpgradeErrorCode.DONGLE_DISCONNECTED, WaitForEnd().ErrorCode);
        Assert.False(_controller.IsHeadsetStartUpgrade);
    }

    [Fact]
    public void HeadsetNotificationsMoveTheUpgradeStage()
    {
        // Wraps a payload in a frame with command 0x4003, which HandleOTAMessage treats as an
        // upgrade notification. Here the first payload byte is 0x12 and the second selects the
        // stage.
        void Notify(params byte[] payload) => _controller.HandleOTAMessage(new DataFrame(0xFF, 1, 0, (byte)payload.Length, 0x0A, 0x4003, payload));

        // Code 20 gives SYNC_CFM.
        Notify(0x12, 20);
        Assert.Equal(DeviceUpgradeStageEnum.SYNC_CFM, _controller.DeviceUpgradeStage);
        // A frame with command 0x0C80 and payload 2 moves the stage to START_CFM.
        _controller.HandleOTAMessage(new DataFrame(0xFF, 4, 0, 1, 0x1D, 0x0C80, new byte[] { 2 }));
        Assert.Equal(DeviceUpgradeStageEnum.START_CFM, _controller.DeviceUpgradeStage);
        // Code 3 is a data request. After 00 08, the big-endian words 00 00 04 00 and 00 00 01 10
        // give a length of 1024 and an offset of 272.
        Notify(0x12, 3, 0x00, 0x08, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00, 0x01, 0x10);
        Assert.Equal((DeviceUpgradeStageEnum.DATA_BYTES_REQ, 1024, 272), (_controller.DeviceUpgradeStage, _controller.UpgradeByteLength, _controller.Offset));
        // Code 15 gives COMMIT_REQ, and code 11 then gives COMMIT_IND.
        Notify(0x12, 15);
        Assert.Equal(DeviceUpgradeStageEnum.COMMIT_REQ, _controller.DeviceUpgradeStage);
        Notify(0x12, 11);
        Assert.Equal(DeviceUpgradeStageEnum.COMMIT_IND, _controller.DeviceUpgradeStage);

        // While the headset restarts, 11 is a late echo and is ignored; 18 is not.
        _controller.DeviceUpgradeStage = DeviceUpgradeStageEnum.WAIT_RE_START;
        Notify(0x12, 11);
        Assert.Equal(DeviceUpgradeStageEnum.WAIT_RE_START, _controller.DeviceUpgradeStage);
        Notify(0x12, 18);
        Assert.Equal(DeviceUpgradeStageEnum.COMMIT_IND, _controller.DeviceUpgradeStage);

        // Code 17 moves the stage to ERROR and raises exactly one progress event, with FAILED.
        Notify(0x12, 17);
        Assert.Equal(DeviceUpgradeStageEnum.ERROR, _controller.DeviceUpgradeStage);
        Assert.Equal(UpgradeErrorCode.FAILED, Progress().Single().ErrorCode);

        // Other commands are not upgrade notifications.
        _controller.HandleOTAMessage(new DataFrame(0xFF, 1, 0, 2, 0x0A, 0x8642, new byte[] { 0x12, 20 }));
        Assert.Equal(DeviceUpgradeStageEnum.ERROR, _controller.DeviceUpgradeStage);
    }

    /// <summary>
    /// Lists each model with the names of its own upgrade methods: OpenMeet has two, and the two V2
    /// models share five.
    /// </summary>
    public static IEnumerable<object[]> HeadsetsWithTheirOwnUpgradeSteps()
    {
        string[] v2Steps = { "OTAUpgradeStartReq", "OTAUpgradeStartDataReq", "OTATransferCompleteRes", "OTAUpgradeInProgressRes", "OTAUpgradeCommitCfm" };
        return new[]
        {
            new object[] { StubReportHeadset.OpenMeet(NewMac()), new[] { "OTAUpgradeStartReq", "OTAUpgradeStartDataReq" } },
            new object[] { StubReportHeadset.OpenComm2HC(NewMac()), v2Steps },
            new object[] { new StubOpenComm2HSD(NewMac()), v2Steps },
        };
    }

    /// <summary>
    /// The dongles hand the headsets' own upgrade requests on and return no reply.
    /// </summary>
    [Theory]
    [MemberData(nameof(HeadsetsWithTheirOwnUpgradeSteps))]
    public void AHeadsetsOwnUpgradeStepReportsFalseWhenNoReplyComes(StubHeadset stub, string[] steps)
    {
        IHeadset headset = ConnectAndWait(_world.PlugLoop120(), stub);

        // Each step is found by name and called with no arguments, and its bool result must be
        // false; the step name serves as the failure message.
        Assert.All(steps, step => Assert.False((bool)headset.GetType().GetMethod(step).Invoke(headset, null), step));
    }

    public static IEnumerable<object[]> HeadsetsWithTheirOwnStartUpgrade() => new[]
    {
        new object[] { StubReportHeadset.OpenMeet(NewMac()) },
        new object[] { StubReportHeadset.OpenComm2HC(NewMac()) },
    };

    [Theory]
    [MemberData(nameof(HeadsetsWithTheirOwnStartUpgrade))]
    public void AHeadsetsOwnStartUpgradeOutsideOtaModeStopsAtTheFailure(StubHeadset stub)
    {
        // dynamic lets the test call StartUpgrade and read OTAProgress on the headset's class at
        // run time.
        dynamic headset = ConnectAndWait(_world.PlugLoop120(), stub);

        // No EnterOTAMode call comes first, and the 3.5-second sleep leaves the method time to go
        // past the failure if it did.
        headset.StartUpgrade(Image(1000));
        Thread.Sleep(3500);

        // Going on would have set the image's MD5 and progress 2.
        Assert.Equal((null, 0), (((IDongle)headset.Proxy).FileMd5, (int)headset.OTAProgress));
    }

    [Fact]
    public void AV2DataRequestWithAnOffsetIsMeasuredFromTheShiftedPosition()
    {
        IHeadset headset = ConnectAndWait(_world.PlugLoop120(), StubReportHeadset.OpenComm2HC(NewMac()));
        // The V2 service is used on its own, pointed at the dongle behind the headset, so one
        // UpgradeData call can be checked without a full upgrade.
        var service = new OTAProtocolSppV2();
        service.SetProxy(headset.Proxy);
        // UpgradeData runs with the controller marked as upgrading, and the flag is cleared in
        // finally because the controller is shared across tests.
        _controller.IsHeadsetStartUpgrade = true;
        try
        {
            // All 1000 bytes asked for, 100 of them skipped: the 900 left go out and end the image.
            Task<bool> window = Task.Run(() => service.UpgradeData(Image(1000), 1000, 100, null));
            // The call must finish within 10 seconds and return true.
            Assert.True(window.Wait(TimeSpan.FromSeconds(10)) && window.Result);
        }
        finally
        {
            _controller.IsHeadsetStartUpgrade = false;
        }
    }

    /// <summary>
    /// Used below to fetch the image the HidDfu library wrote; the return value is taken as the
    /// number of bytes written into the buffer.
    /// </summary>
    [DllImport("HidDfu")]
    private static extern int hidDfuStubWrittenImage(byte[] image, int capacity);

    [Fact]
    public void TheDongleUpgradesThroughTheDfuLibrary()
    {
        StubLoop120 stub = _world.PlugLoop120();
        IDongle dongle = DongleOf(stub);
        byte[] image = Image(10000);
        _controller.UpgradeFileData = image;
        var pinnedWhileInProgress = new List<bool>();
        EventHandler<UpgradeProgressEventParam> checkPinned = (sender, e) =>
        {
            // Records, at each IN_PROGRESS event, whether the image is pinned.
            if (e.ErrorCode == UpgradeErrorCode.IN_PROGRESS) pinnedWhileInProgress.Add(_controller.GCHandle.IsAllocated);
        };
        _controller.UpgradeProgressEvent += checkPinned;

        // Passing the dongle with no second device starts the dongle's own upgrade through the DFU
        // library.
        Assert.True(_controller.StartUpgrade(dongle, null));

        Assert.Equal(UpgradeErrorCode.SUCCESS, WaitForEnd(20).ErrorCode);
        _controller.UpgradeProgressEvent -= checkPinned;
        // The library reads the image through a pointer until it is done, so it stays pinned.
        Assert.Equal(new[] { true, true }, pinnedWhileInProgress);
        Assert.False(_controller.GCHandle.IsAllocated);
        // The library writes 4096 bytes a poll: 40 % then 81 %, shown as floor(v / 2) + 10.
        Assert.Equal(new[] { (UpgradeErrorCode.IN_PROGRESS, 30), (UpgradeErrorCode.IN_PROGRESS, 50), (UpgradeErrorCode.SUCCESS, 100) },
            Progress().Select(p => (p.ErrorCode, p.UpgradeProgress)));
        Assert.Equal("Loop120", Progress().Last().ProductName);
        // The buffer is twice the image's size, and only the bytes the library reports as written
        // are compared.
        byte[] written = new byte[20000];
        Assert.Equal(image, written.Take(hidDfuStubWrittenImage(written, written.Length)));
    }

    [Fact]
    public void AFailedDfuResultEndsInFailed()
    {
        IDongle dongle = DongleOf(_world.PlugLoop110());
        // An empty image through a Loop110 is expected to end in FAILED; the return value of
        // StartUpgrade is not checked.
        _controller.UpgradeFileData = new byte[0];

        _controller.StartUpgrade(dongle, null);

        Assert.Equal(UpgradeErrorCode.FAILED, WaitForEnd(20).ErrorCode);
    }
}
