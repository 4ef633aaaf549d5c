/*
 * Builds one conversion instance, "line1", with a shared bus, a message store and two console
 * adapters. Its one route translates modbus messages from "plc" and sends them to adapter "mes"
 * and to topic "telemetry". After the instance starts, each input line is handed to "plc". At end
 * of input the stored stage records are printed and the manager is disposed.
 */
using Microsoft.Extensions.DependencyInjection;
using ProtocolConversion.Abstractions.Messages;
using ProtocolConversion.Abstractions.Storage;
using ProtocolConversion.Core;
using ProtocolConversion.Core.Bus;
using ProtocolConversion.Core.Instances;
using ProtocolConversion.Core.Routing;
using ProtocolConversion.Core.Storage;
using ProtocolConversion.Core.Translation;
using ProtocolConversion.Core.Translation.Translators;
using ProtocolConversion.Example;
using System.Text;

// Reads lines "<protocol> <json payload>" from standard input and hands each to adapter "plc".
var provider = new ServiceCollection().AddProtocolConversion().BuildServiceProvider();
var manager = provider.GetRequiredService<IProtocolConversionManager>();

var bus = new InMemoryMessageBus();
// This subscriber prints whatever the route publishes on the shared "telemetry" topic.
await bus.SubscribeAsync("telemetry", (message, _) => {
    Console.WriteLine($"telemetry <- {Encoding.UTF8.GetString(message.Payload)}");
    return Task.CompletedTask;
});
var store = new InMemoryMessageStore();
var plc = new ConsoleAdapter("plc");
var mes = new ConsoleAdapter("mes");

var translator = new JsonFieldMappingTranslator(
    new Dictionary<string, string> { ["addr"] = "sensor.register", ["value"] = "sensor.temperature" },
    removeSourceFields: true);
var instance = await manager.CreateAsync("line1", builder => builder
    .UseBus(bus)
    .UseMessageStore(store)
    .AddAdapter(plc)
    .AddAdapter(mes)
    .AddRoute(new MessageRoute(
        "plc-to-mes",
        new MessageEndpoint(MessageEndpointKind.Adapter, "plc"),
        [new MessageEndpoint(MessageEndpointKind.Adapter, "mes"), new MessageEndpoint(MessageEndpointKind.Topic, "telemetry")],
        [Rule.WhenSourceProtocol("modbus").TranslateUsing(translator).Build()],
        UnmatchedMessageBehavior.Drop)));
await instance.StartAsync();

while (Console.ReadLine() is { } line) {
    // The line is split at the first space only, so the JSON may contain spaces; a line with no
    // space yields an empty payload.
    var parts = line.Split(' ', 2);
    await plc.ReceiveAsync(new ConversionMessage {
        SourceProtocol = parts[0],
        Payload = Encoding.UTF8.GetBytes(parts.Length > 1 ? parts[1] : string.Empty),
    });
}

// The store returns records newest first, as its tests show, so reversing prints them in the order
// they were saved.
foreach (var record in (await store.QueryAsync(new MessageQuery())).Reverse()) {
    Console.WriteLine($"{record.Stage} {record.RouteName} {record.SourceProtocol}");
}

await manager.DisposeAsync();
