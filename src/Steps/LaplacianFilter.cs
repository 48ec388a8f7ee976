/*
 * When enabled, takes the value channel of the image in HSV and filters it with a 3x3
 * Laplacian-style kernel, then returns it as a three-channel image. When disabled, the input
 * passes through unchanged. Either way, it can also forward a Lab copy of the result to the image
 * provider under ImageProviderId.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using teltetro.Services;
using Sebarf.Services.Interfaces;

namespace teltetro.Steps
{
  public class LaplacianFilter : ProcessStepWithMeasurement<Image<Bgr, byte>>
  {

    /// <summary>
    /// IsEnable keeps its default of false, so the filter does nothing until it is configured.
    /// </summary>
    public LaplacianFilter()
    {
      ImageProviderId = "LaplacianFilter.ImageData";
      ForwardImageToImageProvider = false;
    }

    #region Configurable Fields
    [ConfigurabelBooleanValue(Name = "Is Enable LaplacianFilter")]
    public bool IsEnable { get; set; }
    [ConfigurabelStringValue(Name = "ImageProviderId")]
    public string ImageProviderId { get; set; }

    [ConfigurabelBooleanValue(Name = "ForwardImageToImageProvider")]
    public bool ForwardImageToImageProvider { get; set; }

    #endregion

    #region (Optional Services)

    [ServiceRequest(IsOptional = true)]
    public IImageProviderService ImageProviderService { get; set; }
    #endregion                                     Laplace

    protected override Image<Bgr, byte> OnProcess(Image<Bgr, byte> toProcess)
    {

      var image = toProcess;
      if (IsEnable)
      {
        // The weights sum to zero (0.8 + 1.6 - 2.4), so uniform regions map to 0 and only changes
        // in brightness respond. Dividing by 2.4 makes the centre weight -1.
        image =
          toProcess.Convert<Hsv, byte>()[2]
          .Convolution(
            new ConvolutionKernelF(new [,]
            {
              { 0.2f / 2.4f,  0.4f / 2.4f,  0.2f / 2.4f, }, 
              { 0.4f / 2.4f, -2.4f / 2.4f,  0.4f / 2.4f, },              
              { 0.2f / 2.4f,  0.4f / 2.4f,  0.2f / 2.4f, },
            })
          )
        .Convert<Bgr, byte>();

      }
      // ImageProviderService is an optional service; without one nothing is forwarded.
      if (ForwardImageToImageProvider && ImageProviderService != null)
      {
        // Only the forwarded copy is converted to Lab; the returned image stays Bgr.
        ImageProviderService.SetImage(ImageProviderId, image.Convert<Lab, byte>());
      }
      return image;
    }
  }
}
