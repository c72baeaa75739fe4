/*
 * Distinguishes the two Injectr test types: REST and SOAP.
 */
namespace ValbeRia.ViewModels;

public enum InjectrTestType
{
    Rest,
    Soap
}
