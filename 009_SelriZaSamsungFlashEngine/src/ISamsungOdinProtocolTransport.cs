/*
 * Declares a transport that opens a detected device within a timeout, then negotiates using that
 * open result.
 */
using System.IO.Ports;
using System.Management;

namespace SelriZa.SamsungFlashEngine;

internal interface ISamsungOdinProtocolTransport
{
    SamsungOdinTransportOpenResult Open(SamsungOdinDeviceInfo device, TimeSpan timeout);
    SamsungOdinTransportNegotiationResult Negotiate(SamsungOdinTransportOpenResult openResult, TimeSpan timeout);
}
