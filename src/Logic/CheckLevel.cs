/*
 * Two severity levels, Error and Warning, form the enum's only members.
 */
namespace SARSLogbook.Logic;

public enum CheckLevel { Error, Warning }
