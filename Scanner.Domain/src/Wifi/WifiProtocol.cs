/*
 * Wi-Fi transport modes: TCP server or client, HTTP server, MQTT subscriber.
 */
namespace Scanner.Domain.Wifi;

public enum WifiProtocol
{
    TcpServer,
    TcpClient,
    HttpServer,
    MqttSubscriber
}
