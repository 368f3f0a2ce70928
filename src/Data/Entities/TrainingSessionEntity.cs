/*
 * Describes one training session for an organization: course, date, instructor, location, total
 * hours and a certificate flag. Date defaults to today's local date at midnight, and CertIssued
 * starts as "N".
 */
using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

public class TrainingSessionEntity : AuditableEntity
{
    public string TrainingSessionId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;    
    public string Course { get; set; } = string.Empty;
    public DateTime Date { get; set; } = DateTime.Today;
    public string Instructor { get; set; } = string.Empty;
    public string CertIssued { get; set; } = "N"; // Yes/No flag
    public string Location { get; set; } = string.Empty;
    public decimal TotalClassHours { get; set; }
}
