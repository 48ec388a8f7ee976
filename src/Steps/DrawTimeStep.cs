using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
}
