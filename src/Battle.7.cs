namespace Valrerex
{
public sealed partial class Battle
{
}
}
