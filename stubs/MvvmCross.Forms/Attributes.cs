// Stand-in for MvvmCross.Forms presentation attributes: where a page goes in the master/detail host.
using System;

namespace MvvmCross.Forms.Presenters.Attributes
{
    public enum MasterDetailPosition
    {
        Master,
        Detail
    }

    /// <summary>
    /// Repeated on the partial pieces of one page, so AllowMultiple. The pages name the position positionally, as
    /// position: or Position =.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class MvxMasterDetailPagePresentationAttribute : Attribute
    {
        public MvxMasterDetailPagePresentationAttribute(MasterDetailPosition position = MasterDetailPosition.Detail)
        {
            Position = position;
        }

        public MasterDetailPosition Position { get; set; }

        /// <summary>The page replaces the detail stack instead of going on top of it.</summary>
        public bool NoHistory { get; set; }
    }
}
