using System;

namespace MiviVan.Agents
{
    public class CAgentMousePosition
    {
        /// <summary>
        /// The cursor's position and its image as PNG bytes.
        /// </summary>
        [Serializable]
        public struct CursorDetails
        {
            public int x;
            public int y;
            public byte[] abImage;
        }
    }
}
