// Stand-in for the microscope and its vendor SDK: the condenser and filter block cassettes and
// the database of known condensers and filter blocks (TISCOPELib).

using System;
using MIPPARAMLib;

namespace TISCOPELib
{
    /// <summary>
    /// A turret with slots numbered 1 to the slot count. Value is the position parameter: its
    /// RawValue is the current slot (the turret starts on slot 1), or 0 while it is in motion.
    /// LowerLimit is 1, UpperLimit the slot count, Resolution 1.
    /// </summary>
    public abstract class Cassette : Unit
    {
        private readonly MipParameter position = new MipParameter(1);
        private readonly MipParameter lowerLimit = new MipParameter(1);
        private readonly MipParameter upperLimit;
        private readonly MipParameter resolution = new MipParameter(1);
        private bool jammed;

        protected Cassette(string name, int slots)
            : base(name)
        {
            upperLimit = new MipParameter(slots);
        }

        public MipParameter Value
        {
            get { return position; }
        }

        public MipParameter LowerLimit
        {
            get { return lowerLimit; }
        }

        public MipParameter UpperLimit
        {
            get { return upperLimit; }
        }

        public MipParameter Resolution
        {
            get { return resolution; }
        }

        /// <summary>
        /// Jammed state for a test to set: a jammed turret starts every move (Value goes to 0)
        /// and never arrives.
        /// </summary>
        public bool Jammed
        {
            get { return jammed; }
            set { jammed = value; }
        }

        /// <summary>
        /// The current slot. A write moves there; a slot outside the limits throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public int Position
        {
            get { return position.RawValue; }
            set
            {
                CheckMounted();
                if (value < lowerLimit.RawValue || value > upperLimit.RawValue)
                {
                    string message = string.Format("Slots run from {0} to {1}.", lowerLimit.RawValue, upperLimit.RawValue);
                    throw new ArgumentOutOfRangeException("value", value, message);
                }
                MoveTo(value);
            }
        }

        /// <summary>
        /// Next slot; after the last comes the first.
        /// </summary>
        public void Forward()
        {
            CheckMounted();
            int next = position.RawValue + 1;
            MoveTo(next > upperLimit.RawValue ? lowerLimit.RawValue : next);
        }

        /// <summary>
        /// Previous slot; before the first comes the last.
        /// </summary>
        public void Reverse()
        {
            CheckMounted();
            int previous = position.RawValue - 1;
            MoveTo(previous < lowerLimit.RawValue ? upperLimit.RawValue : previous);
        }

        private void MoveTo(int slot)
        {
            position.RawValue = jammed ? 0 : slot;
        }
    }

    /// <summary>
    /// Condenser turret with 7 slots, holding database codes 101 to 107 at start.
    /// </summary>
    public class CondenserCassette : Cassette
    {
        private readonly ItemCollection<Condenser> condensers;

        internal CondenserCassette(DbCondenser[] database, int[] codes)
            : base("Condenser cassette", codes.Length)
        {
            Condenser[] slots = new Condenser[codes.Length];
            for (int i = 0; i < codes.Length; i++)
            {
                slots[i] = new Condenser(i + 1, database, codes[i]);
            }
            condensers = new ItemCollection<Condenser>(slots, 1);
        }

        /// <summary>
        /// One entry per slot, indexed from 1.
        /// </summary>
        public ItemCollection<Condenser> Condensers
        {
            get { return condensers; }
        }
    }

    /// <summary>
    /// Filter block turret with 6 slots, holding database codes 201 to 206 at start.
    /// </summary>
    public class FilterBlockCassette : Cassette
    {
        private readonly ItemCollection<FilterBlock> filterBlocks;

        internal FilterBlockCassette(DbFilterBlock[] database, int[] codes)
            : base("Filter block cassette", codes.Length)
        {
            FilterBlock[] slots = new FilterBlock[codes.Length];
            for (int i = 0; i < codes.Length; i++)
            {
                slots[i] = new FilterBlock(i + 1, database, codes[i]);
            }
            filterBlocks = new ItemCollection<FilterBlock>(slots, 1);
        }

        /// <summary>
        /// One entry per slot, indexed from 1.
        /// </summary>
        public ItemCollection<FilterBlock> FilterBlocks
        {
            get { return filterBlocks; }
        }
    }

    /// <summary>
    /// The database of condensers (codes 101 to 108) and filter blocks (codes 201 to 207) the
    /// microscope knows, each list indexed from 1.
    /// </summary>
    public class Database
    {
        private readonly ItemCollection<DbCondenser> condensers;
        private readonly ItemCollection<DbFilterBlock> filterBlocks;

        internal Database(DbCondenser[] condensers, DbFilterBlock[] filterBlocks)
        {
            this.condensers = new ItemCollection<DbCondenser>(condensers, 1);
            this.filterBlocks = new ItemCollection<DbFilterBlock>(filterBlocks, 1);
        }

        public ItemCollection<DbCondenser> Condensers
        {
            get { return condensers; }
        }

        public ItemCollection<DbFilterBlock> FilterBlocks
        {
            get { return filterBlocks; }
        }
    }

    /// <summary>
    /// A database entry. Position is its place in the database list.
    /// </summary>
    public abstract class DbItem
    {
        private readonly int code;
        private readonly string name;
        private readonly int position;
        private readonly string supportFirmVersion;

        protected DbItem(int code, string name, int position, string supportFirmVersion)
        {
            this.code = code;
            this.name = name;
            this.position = position;
            this.supportFirmVersion = supportFirmVersion;
        }

        public int Code
        {
            get { return code; }
        }

        public string Name
        {
            get { return name; }
        }

        public int Position
        {
            get { return position; }
        }

        public string SupportFirmVersion
        {
            get { return supportFirmVersion; }
        }
    }

    public class DbCondenser : DbItem
    {
        internal DbCondenser(int code, string name, int position, string supportFirmVersion)
            : base(code, name, position, supportFirmVersion)
        {
        }
    }

    public class DbFilterBlock : DbItem
    {
        internal DbFilterBlock(int code, string name, int position, string supportFirmVersion)
            : base(code, name, position, supportFirmVersion)
        {
        }
    }

    /// <summary>
    /// What a cassette slot holds. Position is the slot number. Writing Code defines the slot as
    /// the database entry with that code (Name and SupportFirmVersion follow); a code the
    /// database lacks throws ArgumentException.
    /// </summary>
    public abstract class SlotItem
    {
        private readonly int position;
        private readonly DbItem[] database;
        private int code;
        private string name;
        private string supportFirmVersion;

        protected SlotItem(int position, DbItem[] database, int code)
        {
            this.position = position;
            this.database = database;
            Code = code;
        }

        public int Code
        {
            get { return code; }
            set
            {
                foreach (DbItem item in database)
                {
                    if (item.Code == value)
                    {
                        code = item.Code;
                        name = item.Name;
                        supportFirmVersion = item.SupportFirmVersion;
                        return;
                    }
                }
                throw new ArgumentException("No database entry has code " + value + ".", "value");
            }
        }

        public string Name
        {
            get { return name; }
        }

        public int Position
        {
            get { return position; }
        }

        public string SupportFirmVersion
        {
            get { return supportFirmVersion; }
        }
    }

    public class Condenser : SlotItem
    {
        internal Condenser(int position, DbCondenser[] database, int code)
            : base(position, database, code)
        {
        }
    }

    public class FilterBlock : SlotItem
    {
        internal FilterBlock(int position, DbFilterBlock[] database, int code)
            : base(position, database, code)
        {
        }
    }
}
