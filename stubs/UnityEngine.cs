// Stand-in for the Unity game engine, which is not rebuilt here: it only declares the namespace
// UnityEngine, so that the `using UnityEngine;` lines of Obfuscator compile. No types in it.
namespace UnityEngine
{
}
