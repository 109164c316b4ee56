/*
 * Value type holding a list of file paths; the list starts null.
 */
using System.Collections.Generic;

using VelriVo.Util;

namespace VelriVo.DragOut
{
    public struct DropFilesInfoJson
    {
        public List<string> FilePaths
        {
            get;
            set;
        }
    }
}
