/*
 * Holds the name of one database with two derived flags, system and online, that Program uses to
 * expand its keyword entries into per-database backup configurations.
 */
using System;

namespace MSBPM
{
    class DatabaseInfo
    {
        private String name;
        private bool system;
        private String state;

        public String Name
        {
            get
            {
                return name;
            }
        }
        public bool System
        {
            get
            {
                return system;
            }
        }

        public bool Online
        {
            get
            {
                // Exact, case-sensitive match; any other state text counts as offline.
                return state.Equals("ONLINE");
            }
        }

        public DatabaseInfo(String name, int id, String state)
        {
            this.name = name;
            // Any id of 4 or less sets the system flag; id 5 and above does not.
            if (id <= 4)
            {
                system = true;
            }
            else
            {
                system = false;
            }
            this.state = state;
        }
    }
}
