using Emgu.CV;
using teltetro.Services;
using Sebarf.Diagnostics.Interfaces;
using Sebarf.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
}
