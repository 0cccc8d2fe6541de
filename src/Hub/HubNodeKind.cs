/*
 * Three levels a hub tree node can stand for: category, family, type.
 */
namespace RevitElementHub.Hub
{
    public enum HubNodeKind { Category, Family, Type }
}
