using System.Security;
using MelsaTor;

namespace GpcWrapper
{
}
