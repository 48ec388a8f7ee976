using Emgu.CV;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
}
