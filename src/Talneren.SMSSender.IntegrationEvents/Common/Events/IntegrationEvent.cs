using System;

namespace Talneren.SMSSender.IntegrationEvents.Common.Events
{
    /// <summary>
    /// Id and CreationDate are set when the event is made and travel with it, so an event can be
    /// told apart after it has crossed a queue.
    /// </summary>
    public class IntegrationEvent
    {
        public IntegrationEvent()
        {
            Id = Guid.NewGuid();
            CreationDate = DateTime.UtcNow;
        }

        public Guid Id { get; set; }
        public DateTime CreationDate { get; set; }
    }
}
