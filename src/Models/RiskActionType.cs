/*
 * Lists the four ways a risk can be handled.
 */
namespace ProjectManager.Models;

public enum RiskActionType
{
    Accept,
    Prevent,
    Reduce,
    Transfer
}
