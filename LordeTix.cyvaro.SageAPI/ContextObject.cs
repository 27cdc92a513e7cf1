/*
 * Base for types that work within a Sage Context: it holds the context and exposes its mandant,
 * mandant ID and connection. Without a context these are null, or 0 for the ID.
 */
using Sagede.OfficeLine.Engine;
using System.Data.Common;

namespace LordeTix.cyvaro.SageAPI;

public class ContextObject
{
    protected Context _context;
    public Context Context => _context;
    public Mandant SageMandant => Context?.Mandant;
    public short SageMandantID => Context?.MandantID ?? 0;
    public DbConnection Connection => Context?.Connection;

    public ContextObject(Context context)
    {
        _context = context;
    }
}
