/*
 * Groups package records of one kind under a channel name and hands them back ordered by product
 * version. addPackage appends to a private list with no duplicate check, and getPackages sorts a
 * copy on each call. Three subclasses fix the package type to local, remote or linked records and
 * expose the base's protected constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;

namespace CalsaNor.Installer.Model
{
    public class ChannelData<T> : IComparer<ChannelData<T>> where T : PackageData_Base
    {
        public readonly string channelName;

        private readonly List<T> packages;

        protected ChannelData(string channelName)
        {
            this.channelName = channelName;
            packages = new List<T>();
        }

        public void addPackage(T packageData)
        {
            packages.Add(packageData);
        }

        public T[] getPackages()
        {
            // Sorts by the productVersion string, highest first; the returned array is new, so
            // changing it leaves the stored list alone.
            return packages.OrderByDescending(package => package.buildReport.productVersion).ToArray(); 
        }

        /// <summary>
        /// Null sorts before any channel, and names compare ordinally, so letter case counts.
        /// </summary>
        public int Compare(ChannelData<T> x, ChannelData<T> y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (ReferenceEquals(null, y)) return 1;
            if (ReferenceEquals(null, x)) return -1;
            return string.Compare(x.channelName, y.channelName, System.StringComparison.Ordinal);
        }
    }

    public class ChannelData_Local : ChannelData<PackageData_Local>
    {
        public ChannelData_Local(string channelName) : base(channelName)
        {
        }
    }

    public class ChannelData_Remote : ChannelData<PackageData_Remote>
    {
        public ChannelData_Remote(string channelName) : base(channelName)
        {
        }
    }

    public class ChannelData_Linked : ChannelData<PackageData_Linked>
    {
        public ChannelData_Linked(string channelName) : base(channelName)
        {
        }
    }
}
