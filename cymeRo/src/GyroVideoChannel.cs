/*
 * Acts as a video panel channel that renders a 3D device model, turned by the latest orientation
 * quaternion and seen from the front, top or right. The model is loaded once from a XAML resource
 * dictionary on the application's UI thread and handed out through GetSharedModel.
 * CreateImageElement builds a Viewport3D that centres the model at the origin and applies a
 * QuaternionRotation3D created on first use. SetOrientation stores each new quaternion under a
 * lock and, once that rotation exists, queues an update on its dispatcher at render priority.
 * CanMakeScreenshots reports false, and RotationDegrees always reads 0.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using zalleLixMath;
using cymeRo.Core.Rendering;
using zensaNix.VideoPanel;

sealed class GyroVideoChannel : IVideoPanelChannel, INotifyPropertyChanged
{
    /// <summary>
    /// Lazy&lt;T&gt; built from a factory alone is thread-safe by default, so the resource is
    /// loaded once even when the first calls race.
    /// </summary>
    private static readonly Lazy<GeometryModel3D> lazyGeometryModel =
        new Lazy<GeometryModel3D>(LoadGeometryModel);

    public static GeometryModel3D GetSharedModel()
    {
        return lazyGeometryModel.Value;
    }

    private static GeometryModel3D LoadGeometryModel()
    {
        var application = Application.Current;
        // Invoke runs the load on the UI thread and waits for it, so the model is created there
        // whichever thread first asks for it.
        var model = application.Dispatcher.Invoke(
            () => (GeometryModel3D)((ResourceDictionary)Application.LoadComponent(
                new Uri(@"/PsMoveGyroTest;component/Device3D.xaml", UriKind.Relative)))["MyDeviceModel"]);
        return model;
    }

    private string mName;

    private readonly GeometryModel3D mGeometryModel;

    private GyroViewKind mView = GyroViewKind.Top;

    private readonly object mLockObject = new object();

    /// <summary>
    /// Created by EnsureRotation when the first image element is built. Its dispatcher is where
    /// later orientation updates are queued.
    /// </summary>
    private QuaternionRotation3D mRotation;

    /// <summary>
    /// Latest orientation, kept even before mRotation exists so that the first image element shows
    /// it.
    /// </summary>
    private zalleLixMath.Quaternion mCurrentRotationValue = new zalleLixMath.Quaternion(1, 0, 0, 0);

    public GyroVideoChannel(GeometryModel3D geometryModel)
    {
        mGeometryModel = geometryModel;
    }

    public string Name
    {
        get { return mName; }
        set
        {
            mName = value;
            OnPropertyChanged("Name");
        }
    }

    public int RotationDegrees
    {
        get { return 0; }
        set { }
    }

    public double PreferredAspectRatio { get { return 1; } }

    public GeometryModel3D GeometryModel
    {
        get { return mGeometryModel; }
    }

    public GyroViewKind View
    {
        get { return mView; }
        set
        {
            mView = value;
            OnPropertyChanged("View");
        }
    }

    public bool CanMakeScreenshots
    {
        get { return false; }
    }

    public BitmapSource MakeScreenshot()
    {
        return null;
    }

    public UIElement CreateImageElement()
    {
        var bounds = GeometryModel.Bounds;
        // The centre of the bounding box. Translating by its negative puts the model's centre at
        // the origin, where every camera looks.
        var translation = bounds.Location + 0.5 * (Vector3D)bounds.Size;

        EnsureRotation();

        var camera = CreateCamera();
        var light = CreateLight();

        // A Transform3DGroup applies its children in order, so the model is centred first and then
        // rotated about its own centre. Every element built here references the same mRotation.
        var viewport3D = new Viewport3D
        {
            Camera = camera,
            Children =
                    {
                        new ModelVisual3D
                        {
                            Content = light
                        },
                        new ModelVisual3D
                        {
                            Content = GeometryModel,
                            Transform = new Transform3DGroup
                            {
                                Children =
                                {
                                    new TranslateTransform3D(-(Vector3D)translation),
                                    new RotateTransform3D(mRotation)
                                }
                            }
                        }
                    }
        };

        return viewport3D;
    }

    private Camera CreateCamera()
    {
        var bounds = GeometryModel.Bounds;
        var boundsSize = (Vector3D)bounds.Size;

        // The distance grows with the box diagonal. A box of size (2, 2, 1) has a diagonal of 3;
        // with Y = -1 and height 2, the distance is 3*2 - 1 + 2 = 7.
        var distance = boundsSize.Length * 2 + bounds.Y + bounds.SizeY;

        // Each view puts the camera on one positive axis, looking back at the origin. Top uses -Z
        // as up because the usual +Y would be parallel to its look direction.
        switch (View)
        {
            case GyroViewKind.Front:
                return new PerspectiveCamera
                {
                    Position = new Point3D(0, 0, distance),
                    LookDirection = new Vector3D(0, 0, -1),
                    UpDirection = new Vector3D(0, 1, 0)
                };

            case GyroViewKind.Top:
                return new PerspectiveCamera
                {
                    Position = new Point3D(0, distance, 0),
                    LookDirection = new Vector3D(0, -1, 0),
                    UpDirection = new Vector3D(0, 0, -1)
                };

            case GyroViewKind.Right:
                return new PerspectiveCamera
                {
                    Position = new Point3D(distance, 0, 0),
                    LookDirection = new Vector3D(-1, 0, 0),
                    UpDirection = new Vector3D(0, 1, 0)
                };

            // Any other GyroViewKind value throws.
            default:
                throw new InvalidOperationException(@"Неизвестная камера");
        }
    }

    private Light CreateLight()
    {
        // Each light points mostly along its view's look direction, with a small offset on the
        // other two axes, so faces at different angles receive different shading.
        switch (View)
        {
            case GyroViewKind.Front:
                return new DirectionalLight
                {
                    Color = Colors.White,
                    Direction = new Vector3D(-1, -1, -10)
                };

            case GyroViewKind.Top:
                return new DirectionalLight
                {
                    Color = Colors.White,
                    Direction = new Vector3D(-1, -10, -1)
                };

            case GyroViewKind.Right:
                return new DirectionalLight
                {
                    Color = Colors.White,
                    Direction = new Vector3D(-10, -1, -1)
                };

            default:
                throw new InvalidOperationException(@"Неизвестный источник света");

        }
    }

    public void SetOrientation(zalleLixMath.Quaternion rotation)
    {
        lock (mLockObject)
        {
            mCurrentRotationValue = rotation;

            // Before CreateImageElement has run there is no rotation object. The value is only
            // stored, and EnsureRotation applies it later.
            if (mRotation != null)
            {
                // BeginInvoke does not wait, so the caller is not blocked. The queued update reads
                // whatever value is latest when it runs, so several quick calls may show only the
                // last one.
                mRotation.Dispatcher.BeginInvoke(
                    new Action(UpdateRotationCore),
                    System.Windows.Threading.DispatcherPriority.Render);
            }
        }
    }

    private void EnsureRotation()
    {
        lock (mLockObject)
        {
            if (mRotation == null)
            {
                mRotation = new QuaternionRotation3D();
                // Called while holding the lock. UpdateRotationCore takes the same lock again,
                // which Monitor allows on the same thread.
                UpdateRotationCore();
            }
        }
    }

    private void UpdateRotationCore()
    {
        lock (mLockObject)
        {
            // Components are copied by name, so the constructor argument order of the source
            // quaternion type plays no part.
            mRotation.Quaternion = new System.Windows.Media.Media3D.Quaternion(
                mCurrentRotationValue.X,
                mCurrentRotationValue.Y,
                mCurrentRotationValue.Z,
                mCurrentRotationValue.W);
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        var handler = PropertyChanged;
        if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
    }
}
