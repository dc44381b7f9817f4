/*
 * The namespaces the battle director imports for the card collection and the tutorial narration.
 * No type of the game lives in them yet, so both are declared empty.
 */
namespace Valrerex.Collection
{
}

namespace Valrerex.Narration
{
}
