/*
 * Provides static read and write helpers for an event definition's name, next occurrence and
 * recurrence summary. Each property getter returns the value together with a flag that is false
 * when the definition is null, so a missing definition can be told apart from a null property
 * value. Setters do nothing for a null definition, and the source helpers return the definition
 * itself.
 */
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Views;

public partial class EventsCalendarView : ContentPage
{
    private sealed class EventDefinitionBindingAccessors
    {
        /// <summary>
        /// Unlike the property getters, this always reports assigned, even for a null definition,
        /// because the definition itself is the value.
        /// </summary>
        private static (EventDefinitionEntity? EventDefinition, bool IsAssigned) GetEventDefinition(EventDefinitionEntity? eventDefinition) => (eventDefinition, true);
        private static (string? Name, bool IsAssigned) GetName(EventDefinitionEntity? eventDefinition) => (eventDefinition?.Name, eventDefinition != null);
        /// <summary>
        /// A null definition is skipped without throwing, so the value is dropped.
        /// </summary>
        private static void SetName(EventDefinitionEntity? eventDefinition, string value)
        {
            if (eventDefinition != null)
            {
                eventDefinition.Name = value;
                return;
            }
        }

        /// <summary>
        /// Returns the entity that owns Name rather than the value itself.
        /// </summary>
        private static object GetNameSource(EventDefinitionEntity eventDefinition) => eventDefinition;
        /// <summary>
        /// No matching setter exists in this class, so the next occurrence is only read here.
        /// </summary>
        private static (DateTime? OccurrenceDate, bool IsAssigned) GetNextOccurrenceUtc(EventDefinitionEntity? eventDefinition) => (eventDefinition?.NextOccurrenceUtc, eventDefinition != null);
        private static object GetNextOccurrenceSource(EventDefinitionEntity eventDefinition) => eventDefinition;
        private static (string? RecurrenceSummary, bool IsAssigned) GetRecurrenceSummary(EventDefinitionEntity? eventDefinition) => (eventDefinition?.RecurrenceSummary, eventDefinition != null);
        private static void SetRecurrenceSummary(EventDefinitionEntity? eventDefinition, string value)
        {
            if (eventDefinition != null)
            {
                eventDefinition.RecurrenceSummary = value;
                return;
            }
        }

        private static object GetRecurrenceSummarySource(EventDefinitionEntity eventDefinition) => eventDefinition;
    }
}
