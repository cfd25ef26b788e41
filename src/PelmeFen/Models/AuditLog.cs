/*
 * Holds one audit entry: module, action, details, performer (default "System") and a UTC
 * timestamp.
 */
using System.ComponentModel.DataAnnotations;
namespace PelmeFen.Models;
public class AuditLog{public int Id{get;set;} public string Module{get;set;}="";public string Action{get;set;}="";public string Details{get;set;}="";public string PerformedBy{get;set;}="System";public DateTime PerformedOn{get;set;}=DateTime.UtcNow;}
