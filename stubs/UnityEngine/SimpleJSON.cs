// Stands in for the SimpleJSON library: only the namespace is imported by the app.
namespace SimpleJSON
{
	public class JSONNode { }
}
