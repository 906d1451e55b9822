/*
 * Adds no fields and carries only IntegrationEvent's Id and CreationDate.
 */
using Talneren.SMSSender.IntegrationEvents.Common.Events;

namespace Talneren.SMSSender.IntegrationEvents.Sms
{
    public class SmppConnectionStatusEvent : IntegrationEvent
    {
    }
}
