/*
 * Delegate signatures shared across the player: a block of stream samples with its position, and
 * dropped file paths.
 */
using System;

namespace Minolio.EdicPlayer {
    class Handlers {
        internal delegate void StreamDataHandler(float[] data, Int32 dataLength, Int64 streamPosition);
        internal delegate void DragFilesIntoWindowHandler(String[] filePaths);
    }
}
