using _Microsoft.Android.Resource.Designer;
using Android.Runtime;

namespace JalleBex.Droid;

partial class Resource
{
}
