/*
 * Tests the server's operational helpers on their own, each in a fresh temp folder removed in
 * Dispose. They cover JSON-lines telemetry with size-based rollover and shutdown on a failed
 * write, and the maintenance switch driven by a request file and guarded by a token. They also
 * cover the two memory throttles that decide from time and activity counts when a collection may
 * run.
 */
using System;
using System.IO;
using System.Linq;
using DuelDesChateaux;
using UnityEngine;
using Xunit;

public class ServerOpsTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "duel-ops-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Guarded because one test deletes the folder itself.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    [Fact]
    public void TelemetryWritesJsonLinesRollsOverAndKeepsTheFileCount()
    {
        // The asserts below expect files of at most 1500 bytes and three files kept, so 60 events
        // roll the log into .1 and .2 and the oldest lines are lost.
        var telemetry = new DuelServerTelemetry(dir, 0, 1500, 3);
        for (int i = 0; i < 60; i++) telemetry.Event("room_created", "r" + i, 1, "quick");
        telemetry.Traffic.Received(100);
        telemetry.RecordFrame(0.5f, 3, 1, 0.5);
        telemetry.RecordSimulation("r59", 12, 0.4);
        telemetry.ObserveMatch("r59", "active", 2);
        // Already due right after creation, so Sample writes at once.
        Assert.True(telemetry.SampleDue);
        telemetry.Sample(2, 0, 1, 0, 0, 0, 3);
        telemetry.Dispose();

        var files = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        Assert.Equal(new[] { "telemetry.1.jsonl", "telemetry.2.jsonl", "telemetry.jsonl" }, files);
        Assert.All(files, f => Assert.InRange(new FileInfo(Path.Combine(dir, f)).Length, 1, 1500));
        // Oldest file first (.2, then .1, then the current one), so the last lines are the newest.
        string[] lines = new[] { "telemetry.2.jsonl", "telemetry.1.jsonl", "telemetry.jsonl" }
            .SelectMany(f => File.ReadAllLines(Path.Combine(dir, f))).ToArray();
        // The second-to-last line is the last event, r59, with its fields in a fixed order.
        Assert.Matches("^\\{\"utc\":\"[0-9-]+T[0-9:.]+Z\",\"kind\":\"event\",\"type\":\"room_created\",\"room\":\"r59\",\"seat\":1,\"detail\":\"quick\"\\}$",
            lines[lines.Length - 2]);
        string sample = lines[lines.Length - 1];
        Assert.Contains("\"kind\":\"sample\",\"connections\":2", sample);
        Assert.Contains("\"received_bytes\":100", sample);
        // The 0.5 s frame passed to RecordFrame appears as 500 ms.
        Assert.Contains("\"frame_ms_max\":500,", sample);
        // The match entry combines ObserveMatch's status and projectile count with
        // RecordSimulation's 12 steps for the same room.
        Assert.Contains("{\"room\":\"r59\",\"status\":\"active\",\"projectiles\":2,\"steps\":12", sample);
        // The oldest events went away with the files that fell off the end.
        Assert.DoesNotContain(lines, l => l.Contains("\"r0\""));
    }

    [Fact]
    public void AFailedWriteStopsTelemetryWithoutThrowing()
    {
        var telemetry = new DuelServerTelemetry(dir, 0, 200, 4);
        telemetry.Event("server_ready", null, -1, "port=7777");
        // Deleting the folder under an open telemetry makes the following writes fail.
        Directory.Delete(dir, true);
        for (int i = 0; i < 10; i++) telemetry.Event("connected", null, -1, null);
        // After the failure, telemetry turns itself off and keeps the exception's type name in
        // Failure; later calls return quietly.
        Assert.False(telemetry.Enabled);
        Assert.StartsWith("DirectoryNotFoundException", telemetry.Failure);
        Assert.False(telemetry.SampleDue);
        telemetry.Sample(0, 0, 0, 0, 0, 0, 0);
        telemetry.Dispose();
    }

    [Fact]
    public void MaintenanceRequestNeedsTheServersToken()
    {
        var server = new DuelMatchServer(null, null, "regles", 4, 8);
        var admin = new DuelServerAdmin(dir, "1.0", "jeton");
        string request = Path.Combine(dir, DuelServerAdmin.RequestFile);
        // The first poll writes the status file, which reports the admin token, rules, room limit
        // and maintenance flag.
        admin.Poll(server, 0);
        var status = Status();
        Assert.Equal(("jeton", "regles", 4, false), (status.maintenance_token, status.rules, status.max_rooms, status.maintenance));

        // A wrong token: the request file is deleted and maintenance stays off.
        File.WriteAllText(request, "{\"token\":\"autre\",\"maintenance\":true}");
        admin.Poll(server, 1);
        Assert.False(server.Maintenance);
        Assert.False(File.Exists(request));

        File.WriteAllText(request, "{\"token\":\"jeton\",\"maintenance\":true}");
        // Half a second after the previous poll the request is left in place; the poll at 2
        // applies it and removes the file.
        admin.Poll(server, 1.5);
        Assert.True(File.Exists(request));
        admin.Poll(server, 2);
        Assert.True(server.Maintenance);
        Assert.False(File.Exists(request));
        Assert.True(Status().maintenance);

        File.WriteAllText(request, "{\"token\":\"jeton\",\"maintenance\":false}");
        admin.Poll(server, 3);
        Assert.False(server.Maintenance);

        // Without a token the admin makes one of 32 lowercase hex digits.
        new DuelServerAdmin(dir, "1.0", null).Poll(server, 0);
        Assert.Matches("^[0-9a-f]{32}$", Status().maintenance_token);
    }

    DuelAdminSnapshot Status()
    {
        return JsonUtility.FromJson<DuelAdminSnapshot>(File.ReadAllText(Path.Combine(dir, DuelServerAdmin.StatusFile)));
    }

    [Fact]
    public void IdleCollectionRunsOnceAfterAQuietSpellUntilTheServerIsBusyAgain()
    {
        // Any busy call, with a nonzero count or the flag set, restarts the quiet spell. The flag
        // at 50 makes 60 too early and 90 collects. After that, 200 stays false until activity at
        // 201 rearms it, and 232 collects again.
        var idle = new DuelServerIdleMemory();
        Assert.False(idle.ShouldCollect(0, 0, 0, false));
        Assert.False(idle.ShouldCollect(29, 0, 0, false));
        Assert.False(idle.ShouldCollect(20, 1, 0, false));
        Assert.False(idle.ShouldCollect(21, 0, 0, false));
        Assert.False(idle.ShouldCollect(50, 0, 0, true));
        Assert.False(idle.ShouldCollect(60, 0, 0, false));
        Assert.True(idle.ShouldCollect(90, 0, 0, false));
        Assert.False(idle.ShouldCollect(200, 0, 0, false));
        Assert.False(idle.ShouldCollect(201, 0, 2, false));
        Assert.False(idle.ShouldCollect(202, 0, 0, false));
        Assert.True(idle.ShouldCollect(232, 0, 0, false));
    }

    [Fact]
    public void IncrementalCycleBeginsAfterEnoughClosedRoomsAndNotTooOften()
    {
        // 7 closed rooms are too few and 8 are enough, and no cycle starts while one is active.
        // After Complete, 120 is too soon after the start at 100 but 130 is not. The full
        // collection at 140 with 33 rooms moves the baseline, so at 500 it takes 41, eight more.
        var memory = new DuelServerIncrementalMemory();
        Assert.False(memory.TryBegin(100, 7));
        Assert.True(memory.TryBegin(100, 8));
        Assert.True(memory.Active);
        Assert.False(memory.TryBegin(101, 30));
        memory.Complete();
        Assert.False(memory.Active);
        Assert.False(memory.TryBegin(120, 30));
        Assert.True(memory.TryBegin(130, 30));
        memory.FullCollectionCompleted(140, 33);
        Assert.False(memory.Active);
        Assert.False(memory.TryBegin(500, 40));
        Assert.True(memory.TryBegin(500, 41));
    }
}
