/*
 * A marker that makes SafetyBehaviorFilter skip an endpoint, even one that also carries
 * SafetyBehavior.
 */
namespace OBTARIX.WebSystem;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
public class NonUseSafetyBehaviorAttribute : Attribute
{

}
