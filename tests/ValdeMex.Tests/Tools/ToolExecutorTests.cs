/*
 * Exercises the executor's policy handling with small in-memory tools that share one numeric
 * schema requiring "n". Each test builds its own provider through AddValdeMexTools. Calls are made
 * from a ToolCallRequest plus a context carrying metadata and an optional cache isolation scope.
 * The tests cover timeouts, retries limited to idempotent tools, and result caching per scope.
 * They also cover permission and confirmation gates driven by metadata keys, schema validation
 * errors, and batch runs that are capped per turn and keep input order.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ValdeMex.Tools;
using ValdeMex.Tools.Helpers;
using ValdeMex.Tools.Interfaces;
using ValdeMex.Tools.Models;
using Xunit;

namespace ValdeMex.Tests.Tools;

public class ToolExecutorTests
{
    /// <summary>
    /// Because "n" is required and numeric, calls with no n or a string n fail validation before
    /// the tool body can run.
    /// </summary>
    private static readonly JObject NumberSchema = JObject.Parse(
        """{"type":"object","properties":{"n":{"type":"number"}},"required":["n"]}""");

    /// <summary>
    /// By default a tool has no side effects, is idempotent, has no timeout and needs no
    /// confirmation, so each test overrides only the setting it checks.
    /// </summary>
    private static LLMToolDescriptor Tool(string name, Func<ToolCallContext, Task<ToolResult>> run,
        ToolSideEffects effects = ToolSideEffects.None, bool idempotent = true, TimeSpan? timeout = null,
        bool confirm = false) => new()
    {
        Name = name,
        Description = name,
        ParametersSchema = NumberSchema,
        Executor = run,
        SideEffects = effects,
        Idempotent = idempotent,
        Timeout = timeout,
        RequiresConfirmation = confirm
    };

    /// <summary>
    /// Passes the context's tool name as both of CreateSuccess's first two arguments, and the value
    /// is wrapped as the result.
    /// </summary>
    private static ToolResult Ok(ToolCallContext ctx, object value) =>
        ToolHelpers.CreateSuccess(ctx.ToolName, ctx.ToolName, value);

    /// <summary>
    /// Each test gets a fresh provider, so registrations and executor state do not carry between
    /// tests, and the caller disposes it.
    /// </summary>
    private static (ServiceProvider Provider, IToolExecutor Executor) Build(params LLMToolDescriptor[] tools)
    {
        var provider = new ServiceCollection().AddLogging()
            .AddValdeMexTools(r => r.RegisterRange(tools)).BuildServiceProvider();
        return (provider, provider.GetRequiredService<IToolExecutor>());
    }

    private static ToolCallContext Ctx(IServiceProvider sp, Dictionary<string, string>? metadata = null, string? scope = null) =>
        new() { CancellationToken = default, Services = sp, Metadata = metadata ?? new(), CacheIsolationScope = scope };

    /// <summary>
    /// With n null the arguments are an empty object, which is how the tests provoke the
    /// missing-property error.
    /// </summary>
    private static ToolCallRequest Call(string name, object? n = null, string? id = null) => new()
    {
        Name = name,
        CallId = id,
        Arguments = n is null ? new JObject() : new JObject { ["n"] = JToken.FromObject(n) }
    };

    [Fact]
    public async Task Execute_TimesOutRetriesIdempotentToolsAndCachesScopedResults()
    {
        // These counters are captured by the tool lambdas and record how often each body actually
        // ran.
        int flaky = 0, once = 0, counted = 0;
        var (sp, executor) = Build(
            Tool("slow", async ctx => { await Task.Delay(5000, ctx.CancellationToken); return Ok(ctx, 1); },
                timeout: TimeSpan.FromMilliseconds(50)),
            Tool("flaky", ctx => ++flaky < 2 ? throw new IOException("transient") : Task.FromResult(Ok(ctx, flaky))),
            Tool("once", ctx => { once++; throw new IOException("broken"); }, idempotent: false),
            Tool("counter", ctx => Task.FromResult(Ok(ctx, ++counted))));
        using var _ = sp;
        var policy = new ToolExecutionPolicy { MaxRetries = 2 };

        var slow = await executor.ExecuteAsync(Call("slow", 1, "c1"), Ctx(sp), policy);
        Assert.False(slow.Success);
        Assert.Contains("timeout", slow.Error);
        // Even a failed result echoes the request's call id.
        Assert.Equal("c1", slow.CallId);

        var retried = await executor.ExecuteAsync(Call("flaky", 1), Ctx(sp), policy);
        Assert.True(retried.Success);
        Assert.Equal(2, flaky);

        var notRetried = await executor.ExecuteAsync(Call("once", 1), Ctx(sp), policy);
        Assert.False(notRetried.Success);
        Assert.Equal(1, once);

        // Cached only within a declared isolation scope; the hit carries the new call's id.
        var first = await executor.ExecuteAsync(Call("counter", 5, "a"), Ctx(sp, scope: "tenant1"), policy);
        var hit = await executor.ExecuteAsync(Call("counter", 5, "b"), Ctx(sp, scope: "tenant1"), policy);
        // The hit returns 1 from the first run instead of running again, which would have given 2.
        Assert.Equal(1, (int)hit.Result);
        Assert.Equal("b", hit.CallId);
        // A change in arguments, a different scope or no scope all miss the cache: n=6 in tenant1,
        // n=5 in tenant2 and n=5 unscoped each run, giving four runs in total.
        await executor.ExecuteAsync(Call("counter", 6), Ctx(sp, scope: "tenant1"), policy);
        await executor.ExecuteAsync(Call("counter", 5), Ctx(sp, scope: "tenant2"), policy);
        await executor.ExecuteAsync(Call("counter", 5), Ctx(sp), policy);
        Assert.Equal(4, counted);
        Assert.True(first.Success);
    }

    [Fact]
    public async Task Execute_RefusesWithoutPermissionOrConfirmation_AndAnswersBadCallsAsErrors()
    {
        var ran = new List<string>();
        // The shared body logs each tool that runs, so the test can show refused calls never
        // reached it.
        Func<ToolCallContext, Task<ToolResult>> run = ctx => { ran.Add(ctx.ToolName); return Task.FromResult(Ok(ctx, "done")); };
        var (sp, executor) = Build(
            Tool("deploy", run, ToolSideEffects.WriteExternal),
            Tool("admin", run, ToolSideEffects.Privileged),
            Tool("pay", run, confirm: true));
        using var _ = sp;

        // WriteExternal and Privileged tools need "tools.allow.write" under the default policy,
        // and the value "True" is accepted as well as "true".
        var refused = await executor.ExecuteAsync(Call("deploy", 1), Ctx(sp));
        Assert.Contains("write permission", refused.Error);
        Assert.Contains("write permission", (await executor.ExecuteAsync(Call("admin", 1), Ctx(sp))).Error);
        var allowed = await executor.ExecuteAsync(Call("deploy", 1),
            Ctx(sp, new() { ["tools.allow.write"] = "True" }));
        Assert.True(allowed.Success);
        // Turning off RequireExplicitPermissions lets the privileged tool run with no metadata at
        // all.
        Assert.True((await executor.ExecuteAsync(Call("admin", 1), Ctx(sp),
            new ToolExecutionPolicy { RequireExplicitPermissions = false })).Success);

        var waiting = await executor.ExecuteAsync(Call("pay", 1), Ctx(sp));
        Assert.Contains("confirmation", waiting.Error);
        // The confirmation key is "tools.confirm." followed by the tool name.
        var confirmed = await executor.ExecuteAsync(Call("pay", 1), Ctx(sp, new() { ["tools.confirm.pay"] = "true" }));
        Assert.True(confirmed.Success);
        Assert.Equal(new[] { "deploy", "admin", "pay" }, ran);

        var unknown = await executor.ExecuteAsync(Call("nope", 1), Ctx(sp));
        Assert.False(unknown.Success);
        Assert.Contains("not registered", unknown.Error);
        // Confirmation is supplied here, so this failure can only come from schema validation of
        // the empty arguments.
        var missing = await executor.ExecuteAsync(Call("pay"), Ctx(sp, new() { ["tools.confirm.pay"] = "true" }));
        Assert.Contains("Required property 'n' is missing", missing.Error);
        var wrongType = await executor.ExecuteAsync(Call("deploy", "uno"), Ctx(sp, new() { ["tools.allow.write"] = "true" }));
        Assert.Contains("invalid type", wrongType.Error);
        // Neither validation failure reached a tool body, so only the three permitted calls were
        // recorded.
        Assert.Equal(3, ran.Count);

        // Checks the same permission rule without running the tool: deploy without write
        // permission is invalid and comes with a message.
        var (valid, error) = await executor.ValidateExecutionAsync(Call("deploy", 1), Ctx(sp));
        Assert.False(valid);
        Assert.NotNull(error);
    }

    [Fact]
    public async Task ExecuteBatch_TruncatesAtMaxToolCallsPerTurnAndKeepsOrder()
    {
        var (sp, executor) = Build(Tool("square", async ctx =>
        {
            var n = ctx.Arguments["n"]!.Value<int>();
            // The delay 10 * (5 - n) ms makes lower n finish later (n=1 waits 40 ms, n=3 waits 20
            // ms), so the ordered results show input order rather than completion order.
            await Task.Delay(10 * (5 - n));
            return Ok(ctx, n * n);
        }));
        using var _ = sp;
        var calls = Enumerable.Range(1, 5).Select(i => Call("square", i, $"c{i}")).ToList();

        // MaxToolCallsPerTurn 3 drops calls 4 and 5, leaving the squares 1, 4 and 9.
        var results = await executor.ExecuteBatchAsync(calls, Ctx(sp),
            new ToolExecutionPolicy { MaxToolCallsPerTurn = 3, MaxParallelism = 3 });
        Assert.Equal(new[] { "c1", "c2", "c3" }, results.Select(r => r.CallId));
        Assert.Equal(new[] { 1, 4, 9 }, results.Select(r => (int)r.Result));

        // Under this policy all six calls come back, and the unknown tool fails in place as the
        // last result instead of stopping the batch.
        var sequential = await executor.ExecuteBatchAsync(calls.Append(Call("nope", 1, "x")), Ctx(sp),
            new ToolExecutionPolicy { EnableParallelExecution = false });
        Assert.Equal(6, sequential.Count);
        Assert.False(sequential[^1].Success);
    }
}
