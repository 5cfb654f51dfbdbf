/*
 * Round-trips one server and one client message through their protobuf bytes and checks that the
 * oneof case, repeated fields and enums come back as sent.
 */
using Google.Protobuf;
using Priviria.V1;
using Xunit;

namespace Selbevan.Tests;

public class ProtocolTests
{
    [Fact]
    public void MessagesSurviveTheWire()
    {
        var state = new PlayerState { Money = 1234, Level = 7, AtStation = true, DroneMode = DroneMode.Attack };
        state.Cargo.Add(new CargoHolding { ResourceId = "ore", Count = 5 });
        state.OwnedShipIds.Add("scout");
        // Serializing and parsing again stands in for the wire; Assert.Equal on the whole
        // PlayerState works because generated messages compare field by field, so any dropped
        // field fails it.
        var server = ServerMessage.Parser.ParseFrom(new ServerMessage { PlayerState = state }.ToByteArray());

        Assert.Equal(ServerMessage.PayloadOneofCase.PlayerState, server.PayloadCase);
        Assert.Equal(state, server.PlayerState);
        Assert.Equal("ore", server.PlayerState.Cargo[0].ResourceId);
        Assert.Equal(DroneMode.Attack, server.PlayerState.DroneMode);

        var shop = new ShopAction { Kind = ShopActionKind.BuyShip, ShipTypeId = "scout", Count = 2 };
        var client = ClientMessage.Parser.ParseFrom(new ClientMessage { ShopAction = shop }.ToByteArray());
        Assert.Equal(ClientMessage.PayloadOneofCase.ShopAction, client.PayloadCase);
        Assert.Equal(ShopActionKind.BuyShip, client.ShopAction.Kind);
        Assert.Equal("scout", client.ShopAction.ShipTypeId);
    }
}
