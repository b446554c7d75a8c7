// Stand-in for the microscope and its vendor SDK: the microscope object (TISCOPELib) that the
// drivers create with "new NikonTiClass()". It runs in-process and keeps its state in memory;
// there is no hardware and no COM behind it.

using System;

namespace TISCOPELib
{
    /// <summary>
    /// The microscope: its connection and its drives.
    /// </summary>
    public interface INikonTi
    {
        /// <summary>
        /// Two entries, indexed from 0. The drivers connect entry 1.
        /// </summary>
        ItemCollection<Device> Devices { get; }

        /// <summary>
        /// The entry last connected, or entry 1 while none has been.
        /// </summary>
        Device Device { get; }

        string ReadVersion(int iController);

        MainController MainController { get; }
        ZDrive ZDrive { get; }
        LightPathDrive LightPathDrive { get; }
        CondenserCassette CondenserCassette { get; }
        FilterBlockCassette FilterBlockCassette1 { get; }
        Database Database { get; }
    }

    /// <summary>
    /// The type the drivers store the microscope in; NikonTiClass implements it.
    /// </summary>
    public interface NikonTi : INikonTi
    {
    }

    /// <summary>
    /// A fresh microscope: every drive mounted, no Z escape, a condenser and a filter block
    /// defined on every cassette slot.
    /// </summary>
    public class NikonTiClass : NikonTi
    {
        private readonly ItemCollection<Device> devices;
        private Device device;
        private readonly MainController mainController;
        private readonly ZDrive zDrive;
        private readonly LightPathDrive lightPathDrive;
        private readonly CondenserCassette condenserCassette;
        private readonly FilterBlockCassette filterBlockCassette1;
        private readonly Database database;

        public NikonTiClass()
        {
            devices = new ItemCollection<Device>(new Device[] { new Device(this), new Device(this) }, 0);

            DbCondenser[] dbCondensers =
            {
                new DbCondenser(101, "Brightfield", 1, "1.00"),
                new DbCondenser(102, "Phase 1", 2, "1.00"),
                new DbCondenser(103, "Phase 2", 3, "1.00"),
                new DbCondenser(104, "Phase 3", 4, "1.00"),
                new DbCondenser(105, "DIC 1", 5, "1.10"),
                new DbCondenser(106, "DIC 2", 6, "1.10"),
                new DbCondenser(107, "Darkfield", 7, "1.00"),
                new DbCondenser(108, "DIC 3", 8, "1.10")
            };
            DbFilterBlock[] dbFilterBlocks =
            {
                new DbFilterBlock(201, "DAPI", 1, "1.00"),
                new DbFilterBlock(202, "CFP", 2, "1.00"),
                new DbFilterBlock(203, "GFP", 3, "1.00"),
                new DbFilterBlock(204, "YFP", 4, "1.00"),
                new DbFilterBlock(205, "TRITC", 5, "1.00"),
                new DbFilterBlock(206, "Open", 6, "1.00"),
                new DbFilterBlock(207, "Analyzer", 7, "1.10")
            };

            database = new Database(dbCondensers, dbFilterBlocks);
            mainController = new MainController();
            zDrive = new ZDrive();
            lightPathDrive = new LightPathDrive();
            condenserCassette = new CondenserCassette(dbCondensers, new int[] { 101, 102, 103, 104, 105, 106, 107 });
            filterBlockCassette1 = new FilterBlockCassette(dbFilterBlocks, new int[] { 201, 202, 203, 204, 205, 206 });
        }

        public ItemCollection<Device> Devices
        {
            get { return devices; }
        }

        public Device Device
        {
            get { return device != null ? device : devices[1]; }
        }

        /// <summary>
        /// Firmware version of a controller; any index from 0 up has one.
        /// </summary>
        public string ReadVersion(int iController)
        {
            if (iController < 0)
            {
                throw new ArgumentOutOfRangeException("iController", iController, "No such controller.");
            }
            return "1.00";
        }

        public MainController MainController
        {
            get { return mainController; }
        }

        public ZDrive ZDrive
        {
            get { return zDrive; }
        }

        public LightPathDrive LightPathDrive
        {
            get { return lightPathDrive; }
        }

        public CondenserCassette CondenserCassette
        {
            get { return condenserCassette; }
        }

        public FilterBlockCassette FilterBlockCassette1
        {
            get { return filterBlockCassette1; }
        }

        public Database Database
        {
            get { return database; }
        }

        internal void SetDevice(Device connected)
        {
            device = connected;
        }
    }

    /// <summary>
    /// One entry of Devices. Connected is 1 after Connect and 0 after Disconnect (and before
    /// either). The drives do not check it.
    /// </summary>
    public class Device
    {
        private readonly NikonTiClass owner;
        private int connected;

        internal Device(NikonTiClass owner)
        {
            this.owner = owner;
        }

        public int Connected
        {
            get { return connected; }
        }

        public void Connect()
        {
            connected = 1;
            owner.SetDevice(this);
        }

        public void Disconnect()
        {
            connected = 0;
        }
    }

    /// <summary>
    /// Read-only list with a Count and an indexer starting at a fixed first index (1 for the
    /// condenser and filter block lists, 0 for Devices).
    /// </summary>
    public class ItemCollection<T>
    {
        private readonly T[] items;
        private readonly int firstIndex;

        internal ItemCollection(T[] items, int firstIndex)
        {
            this.items = items;
            this.firstIndex = firstIndex;
        }

        public int Count
        {
            get { return items.Length; }
        }

        public T this[int index]
        {
            get
            {
                int i = index - firstIndex;
                if (i < 0 || i >= items.Length)
                {
                    string message = string.Format("Index runs from {0} to {1}.", firstIndex, firstIndex + items.Length - 1);
                    throw new ArgumentOutOfRangeException("index", index, message);
                }
                return items[i];
            }
        }
    }
}
