/*
 * Loads and saves object state through binary readers and writers.
 */
using System.IO;

internal interface IBinaryState
{
    void LoadState(BinaryReader reader);
    void SaveState(BinaryWriter writer);
}
