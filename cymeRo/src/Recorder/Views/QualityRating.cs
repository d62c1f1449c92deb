/*
 * Three quality levels whose underlying values are 100, 200 and 300.
 */
using System.Windows;

namespace Recorder.Views {
    enum QualityRating {
        Perfect = 300,
        Good = 200,
        Failed = 100,
    }
}
