/*
 * Holds the tachograph file format setting, stored as a double.
 */
namespace Zalrodex.Models;
public struct DtcoCompanySettings
{
	public double TachographFileFormat;
}
