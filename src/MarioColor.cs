/*
 * Names the four colour palettes a character look can be built for.
 */
using UnityEngine;

namespace MarioBL
{
    internal enum MarioColor { Mario, Luigi, Waluigi, Evil }
}
