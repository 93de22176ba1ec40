/*
 * Registers the standard tools together with the example tools in a DI container and drives each
 * one through the IToolExecutor using JSON arguments, then checks the returned ToolResult. The
 * local Run helper builds every request with auto-retry off. It reuses one shared context unless
 * the caller passes another. File operations run inside a scratch directory under the current
 * directory, and a temp-path file is expected to be refused. Time-zone answers are compared with
 * the system clock, followed by checks on the calculator, the database lookup and an email tool
 * that waits for confirmation metadata.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ValdeMex.Tools;
using ValdeMex.Tools.Examples;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using ValdeMex.Tools.Standard;
using Xunit;

namespace ValdeMex.Tests.Tools;

public class StandardToolsTests
{
    [Fact]
    public async Task StandardAndExampleTools_RunThroughTheExecutor()
    {
        using var sp = new ServiceCollection().AddLogging()
            .AddValdeMexTools(r => r.RegisterStandardTools().RegisterRange(ExampleTools.GetAll()))
            .BuildServiceProvider();
        var executor = sp.GetRequiredService<IToolExecutor>();
        var context = new ToolCallContext { CancellationToken = default, Services = sp };
        Task<ToolResult> Run(string name, string args, ToolCallContext? ctx = null) => executor.ExecuteAsync(
            new ToolCallRequest { Name = name, Arguments = JObject.Parse(args) }, ctx ?? context,
            new ToolExecutionPolicy { EnableAutoRetry = false });

        // The registry is expected to hold eight tools in total once both registrations are
        // applied.
        Assert.Equal(8, sp.GetRequiredService<IToolRegistry>().Count);

        // The scratch directory sits under the current directory, so it passes the base-directory
        // check, and its GUID suffix keeps runs apart; the outside file goes under the system temp
        // path so it fails that check.
        var dir = Path.Combine(Directory.GetCurrentDirectory(), "valdemex-tools-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(dir, "sub", "nota.txt");
        var outside = Path.Combine(Path.GetTempPath(), "valdemex-tools-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            Assert.True((await Run("write_text_file", new JObject { ["file_path"] = file, ["content"] = "hola" }.ToString())).Success);
            // The second write sets append, so the read must return "hola" then " mundo"; the
            // first write is expected to create the missing "sub" folder itself.
            Assert.True((await Run("write_text_file", new JObject { ["file_path"] = file, ["content"] = " mundo", ["append"] = true }.ToString())).Success);
            var read = await Run("read_text_file", new JObject { ["file_path"] = file }.ToString());
            Assert.Equal("hola mundo", (string)read.Result["content"]!);
            // Listing the file's parent folder must give exactly one name, the bare file name
            // rather than a full path.
            var list = await Run("list_directory", new JObject { ["directory_path"] = Path.GetDirectoryName(file) }.ToString());
            Assert.Equal(new[] { "nota.txt" }, list.Result["files"]!.Values<string>());
            // A missing file comes back as a failed result, not as an exception out of the
            // executor.
            Assert.False((await Run("read_text_file", new JObject { ["file_path"] = file + ".no" }.ToString())).Success);

            // Paths outside the process's current directory are refused.
            Assert.Contains("outside the base directory", (await Run("write_text_file", new JObject { ["file_path"] = outside, ["content"] = "x" }.ToString())).Error);
            // Confirms the refused write created nothing; the test then makes the file itself so
            // the read refusal is checked against a file that does exist.
            Assert.False(File.Exists(outside));
            File.WriteAllText(outside, "fuera");
            Assert.Contains("outside the base directory", (await Run("read_text_file", new JObject { ["file_path"] = outside }.ToString())).Error);
        }
        finally
        {
            // Cleanup runs even when an assertion fails; File.Delete does not throw if the outside
            // file was never created.
            Directory.Delete(dir, recursive: true);
            File.Delete(outside);
        }

        // The lowercase "utc" is reported back as "UTC", and get_current_time with no arguments
        // also defaults to UTC.
        var utc = await Run("get_current_datetime", """{"timezone":"utc"}""");
        Assert.Equal("UTC", (string)utc.Result["timezone"]!);
        Assert.Equal("UTC", (string)(await Run("get_current_time", "{}")).Result["timezone"]!);
        // A named zone gives that zone's wall clock and its own daylight-saving state.
        foreach (var id in new[] { "Asia/Tokyo", "Australia/Sydney", "Europe/Madrid" })
        {
            var expected = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, id);
            var time = await Run("get_current_time", new JObject { ["timezone"] = id }.ToString());
            // Allows up to a minute of drift between the test reading the clock and the tool
            // reading it.
            Assert.InRange((DateTime)time.Result["current_time"]! - expected, TimeSpan.FromMinutes(-1), TimeSpan.FromMinutes(1));
            var datetime = await Run("get_current_datetime", new JObject { ["timezone"] = id }.ToString());
            // The daylight-saving flag must match the system zone's answer for the same instant,
            // across a zone without DST and zones on both sides of the equator.
            Assert.Equal(TimeZoneInfo.FindSystemTimeZoneById(id).IsDaylightSavingTime(expected), (bool)datetime.Result["is_daylight_saving"]!);
        }

        // The operation name is matched regardless of case ("Divide" and "divide"); 7 / 2 gives
        // 3.5.
        Assert.Equal(3.5, (double)(await Run("calculate", """{"operation":"Divide","a":7,"b":2}""")).Result["result"]!);
        var byZero = await Run("calculate", """{"operation":"divide","a":7,"b":0}""");
        Assert.Contains("Cannot divide by zero", byZero.Error);

        // The id lookup is case-sensitive: "user_1" finds the record and "User_1" is reported as
        // not found.
        Assert.Equal("Juan Pérez", (string)(await Run("search_database", """{"id":"user_1"}""")).Result["data"]!["name"]!);
        Assert.Contains("not found", (await Run("search_database", """{"id":"User_1"}""")).Error);

        const string email = """{"to":"ana@example.com","subject":"s","body":"b"}""";
        Assert.Contains("confirmation", (await Run("send_email", email)).Error);
        // The `with` copy adds "tools.confirm.send_email" = "true" only for this call, and the
        // shared context is left unchanged.
        var sent = await Run("send_email", email, context with { Metadata = new() { ["tools.confirm.send_email"] = "true" } });
        Assert.Equal("ana@example.com", (string)sent.Result["to"]!);
    }
}
