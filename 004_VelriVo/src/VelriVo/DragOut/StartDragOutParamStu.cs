/*
 * Serializable drag-start payload: icon, badge count, and a URL list that starts empty.
 */
using System;
using System.Collections.Generic;
using VelriVo.Util;
namespace VelriVo.DragOut
{
    [Serializable]
    public class StartDragOutParamStu
    {
        public string icon {  get; set; }
        public int badgeCount { get; set; }
        public List<FileUrl> urls = new List<FileUrl>();
    }
}
