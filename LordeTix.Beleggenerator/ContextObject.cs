/*
 * Base class giving derived objects access to a shared Context and its mandant and connection,
 * both of which are null when no Context was supplied.
 */
using System.Data.Common;

namespace LordeTix.Beleggenerator
{
    public class ContextObject
    {
        protected Context _context;
        public Context Context => _context;

        public Sagede.OfficeLine.Engine.Mandant Mandant => this.Context?.Mandant;
        public DbConnection Connection => this.Context?.Connection;

        public ContextObject(Context context)
        {
            _context = context;
        }
    }
}
