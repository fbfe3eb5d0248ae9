/*
 * Four qualification levels, from NotQualified through bench and hardware to Specified.
 */
namespace Zalvoro.V2.Drivers;

public enum QualificationState
{
    NotQualified = 0,
    QualifiedOnBench = 1,
    QualifiedOnHardware = 2,
    Specified = 3,
}
