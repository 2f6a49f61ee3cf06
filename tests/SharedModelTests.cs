/*
 * Unit tests with no host, for the shared models and utilities. The enum state machine is checked
 * for bounds, reachability, ranks and terminal statuses. ApiResult is checked for how it builds
 * codes and messages, EnumUtils for Description lookups, and NDateTime for clock overrides that
 * end on dispose. ApplicationServiceName is checked for the casings it derives from configuration
 * and from a type name.
 */
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using telmeRex.ServicePlatform.Models.Shared;
using telmeRex.ServicePlatform.StateMachines;
using telmeRex.ServicePlatform.Utils;

namespace telmeRex.ServicePlatform.Tests;

public class SharedModelTests
{
    /// <summary>
    /// GetRank(Shipped) is expected to be 3, the same as its number here.
    /// </summary>
    public enum OrderStatus { New = 1, Paid = 2, Shipped = 3, Cancelled = 4, Delivered = 5 }

    public enum Colour
    {
        [Description("Deep red")] Red,
        [Description("Sky blue")] Blue,
        Green
    }

    /// <summary>
    /// New goes to Paid or Cancelled, Paid to Shipped, and Shipped to Delivered. Cancelled and
    /// Delivered accept no moves out. Paid has no path to Cancelled.
    /// </summary>
    private static EnumStateMachine<OrderStatus> Graph() => new EnumStateMachineBuilder<OrderStatus>()
        .WithTransitions(OrderStatus.New, OrderStatus.Paid, OrderStatus.Cancelled)
        .WithTransition(OrderStatus.Paid, OrderStatus.Shipped)
        .WithTransition(OrderStatus.Shipped, OrderStatus.Delivered)
        .WithTerminals(OrderStatus.Cancelled, OrderStatus.Delivered)
        .Build();

    [Fact]
    public void State_machine_applies_statuses_within_its_bounds()
    {
        var machine = Graph();
        // Bounds are found whatever the input order: [Paid, New] gives New as Min and Paid as Max.
        var bounds = machine.ResolveBounds([OrderStatus.Paid, OrderStatus.New]);

        Assert.Equal((OrderStatus.New, OrderStatus.Paid), (bounds.Min!.Value, bounds.Max!.Value));
        Assert.True(machine.IsReachable(OrderStatus.New, OrderStatus.Delivered));
        Assert.True(machine.CanApplyStatus(OrderStatus.Shipped, bounds));
        Assert.True(machine.CanApplyStatus(OrderStatus.Cancelled, bounds)); // reachable from the floor
        // New, the floor itself, is refused, while Paid, the ceiling, is accepted on the next
        // line.
        Assert.False(machine.CanApplyStatus(OrderStatus.New, bounds));
        Assert.True(machine.CanApplyStatus(OrderStatus.Paid, bounds));
        // Empty bounds put no limit on the status, so even New applies.
        Assert.True(machine.CanApplyStatus(OrderStatus.New, machine.ResolveBounds([])));
        // Delivered outranks Paid and is picked as highest.
        Assert.Equal(OrderStatus.Delivered, machine.ResolveHighestStatus([OrderStatus.Paid, OrderStatus.Delivered]));
        Assert.Equal(3, machine.GetRank(OrderStatus.Shipped));
    }

    [Fact]
    public void State_machine_refuses_moves_out_of_terminal_and_unconnected_statuses()
    {
        var machine = Graph();
        // Bounds made from a terminal status refuse every other status, Delivered included.
        var cancelled = machine.ResolveBounds([OrderStatus.Cancelled]);

        Assert.True(machine.IsTerminal(OrderStatus.Cancelled));
        Assert.False(machine.CanApplyStatus(OrderStatus.Delivered, cancelled));
        Assert.False(machine.IsReachable(OrderStatus.Paid, OrderStatus.Cancelled));

        // In rank-only mode, reachability follows ranks instead of edges. Cancelled at rank 10 is
        // above Paid, so it is reachable, while being terminal still blocks moves out of it.
        var byRank = new EnumStateMachineBuilder<OrderStatus>()
            .UseRankOnlyValidation().WithTerminal(OrderStatus.Cancelled)
            .WithRank(OrderStatus.Cancelled, 10).Build();
        Assert.True(byRank.IsReachable(OrderStatus.Paid, OrderStatus.Cancelled));
        Assert.False(byRank.IsReachable(OrderStatus.Cancelled, OrderStatus.Delivered));
        // Delivered is picked as lowest because Cancelled was given the higher rank, 10.
        Assert.Equal(OrderStatus.Delivered, byRank.ResolveLowestStatus([OrderStatus.Cancelled, OrderStatus.Delivered]));

        // A rank given without rank-only validation is expected to fail at Build.
        Assert.Throws<InvalidOperationException>(() =>
            new EnumStateMachineBuilder<OrderStatus>().WithRank(OrderStatus.New, 2).Build());
    }

    [Fact]
    public void Api_result_carries_status_extended_code_message_and_details()
    {
        // The Result's own 400 and extended code "7" win over the ObjectResult's 200, giving Code
        // "400.7".
        var fromResult = new ApiResult(new ObjectResult(new Result(new { Id = 5 }, "bad", "7", 400)) { StatusCode = 200 });
        Assert.Equal("400.7", fromResult.Code);
        Assert.Equal("bad", fromResult.Message);
        Assert.Equal("7", fromResult.ExtendedCode());
        Assert.Equal(400, fromResult.ToObjectResult().StatusCode);

        // With no extended code, Code is just "404" and the message is the status's standard
        // description.
        var notFound = new ApiResult(null, null, 404);
        Assert.Equal("404", notFound.Code);
        Assert.Equal("Not Found", notFound.Message);
        Assert.Null(notFound.ExtendedCode());
        Assert.Equal(System.Net.HttpStatusCode.NotFound, notFound.StatusCode());

        // A plain value with no Result gets ".0" appended and the status text as its message.
        var plain = new ApiResult(new ObjectResult(42) { StatusCode = 200 });
        Assert.Equal(("200.0", "OK", 42), (plain.Code, plain.Message, plain.Content<int>()));

        // A Code that doesn't start with a number can't be turned into a status.
        Assert.Throws<InvalidCastException>(() => new ApiResult { Code = "abc" }.StatusCode());

        var typed = new telmeRex.ServicePlatform.Models.Api.ApiResult<int> { Code = "200", Message = "OK", Details = 3 };
        Assert.Equal(3, typed.Details);
    }

    [Fact]
    public void Enum_utils_read_and_find_descriptions()
    {
        Assert.Equal("Sky blue", EnumUtils.GetDescription(Colour.Blue));
        Assert.Equal("Green", EnumUtils.GetDescription(Colour.Green));
        // Matching on the description ignores case.
        Assert.Equal(Colour.Blue, "SKY BLUE".GetEnumValueByDescription<Colour>());
        // Unlike GetDescription, which falls back to the name, GetEnumDescription throws for a
        // member without the attribute.
        Assert.Throws<ArgumentException>(() => Colour.Green.GetEnumDescription());
        var unknown = Assert.Throws<ArgumentException>(() => "Olive".GetEnumValueByDescription<Colour>());
        Assert.StartsWith("Item not found.", unknown.Message); // Green, reached first, has no Description
        Assert.Equal("Internal Server Error", EnumUtils.GetStatusCodeDescription(500));
        Assert.Null(EnumUtils.GetStatusCodeDescription(null));
    }

    [Fact]
    public void NDateTime_overrides_follow_through_and_clear_on_dispose()
    {
        // SetNow sets local time, so UtcNow is expected to be that time converted with the
        // machine's time zone.
        using (NDateTime.SetNow(2026, 3, 15, 10, 30, 0))
        {
            Assert.Equal(new DateTime(2026, 3, 15), NDateTime.Today);
            Assert.Equal(new DateTime(2026, 3, 14), NDateTime.Yesterday);
            Assert.Equal(new DateTime(2026, 3, 15, 10, 30, 0).ToUniversalTime(), NDateTime.UtcNow);
        }

        // SetUtcNow sets UtcNow directly, with Kind Utc; disposing the returned value removes the
        // override.
        var utc = NDateTime.SetUtcNow(2020, 1, 2);
        Assert.Equal(new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc), NDateTime.UtcNow);
        utc.Dispose();
        // After dispose, the real clock is back, checked within a minute's slack.
        Assert.True((DateTime.UtcNow - NDateTime.UtcNow).Duration() < TimeSpan.FromMinutes(1));

        var retry = new RetryContext(1, NDateTime.UtcNow, "timeout");
        // The with-expression copies the record with one field changed.
        Assert.Equal(2, (retry with { Retries = retry.Retries + 1 }).Retries);
    }

    [Fact]
    public void Application_service_name_derives_casings()
    {
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["OpenTelemetry:ServiceName"] = "telmeRex.PaymentApi"
        }).Build();

        // PascalCase is the part after the dot, and kebab case splits at capitals: "payment-api".
        // No background name is given without the flag.
        var names = ApplicationServiceName.FromConfiguration(config);
        Assert.Equal(("PaymentApi", "paymentApi", "payment-api"), (names.PascalCase, names.CamelCase, names.KebabCase));
        Assert.Null(names.BackgroundServicesName);

        // The capital run in "HTTPClient" stays one word, "http", and passing true adds the
        // "background-services-" name.
        var fromType = ApplicationServiceName.FromType(typeof(HTTPClient), true);
        Assert.Equal(("HTTPClient", "http-client", "background-services-http-client"), (fromType.PascalCase, fromType.KebabCase, fromType.BackgroundServicesName));
        // A BackgroundServices folder in an assembly's path marks it as background services.
        Assert.True(ApplicationServiceName.PathIndicatesBackgroundServices("C:\\a\\BackgroundServices\\x.dll"));
    }

    private sealed class HTTPClient;
}
