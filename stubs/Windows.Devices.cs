/*
 * Stand-in for the Windows Runtime's location service (Windows.Devices.Geolocation and the
 * location part of Windows.Devices.Enumeration), which no served package provides here. Access is
 * denied until a position is set on the Geolocator; then it is allowed and that position is given.
 */
using System;
using Windows.Foundation;

namespace Windows.Devices.Geolocation
{
    public enum GeolocationAccessStatus { Unspecified, Allowed, Denied }

    public enum PositionAccuracy { Default, High }

    public struct BasicGeoposition
    {
        public double Latitude;
        public double Longitude;
    }

    public sealed class Geopoint
    {
        internal Geopoint(BasicGeoposition position) { Position = position; }
        public BasicGeoposition Position { get; }
    }

    public sealed class Geocoordinate
    {
        internal Geocoordinate(Geopoint point) { Point = point; }
        public Geopoint Point { get; }
    }

    public sealed class Geoposition
    {
        internal Geoposition(Geocoordinate coordinate) { Coordinate = coordinate; }
        public Geocoordinate Coordinate { get; }
    }

    public sealed class Geolocator
    {
        private static readonly object Gate = new object();
        private static BasicGeoposition? position;

        /// <summary>
        /// The machine's position, or null when it has none; null denies access.
        /// </summary>
        public static BasicGeoposition? Position
        {
            get { lock (Gate) return position; }
            set { lock (Gate) position = value; }
        }

        public PositionAccuracy DesiredAccuracy { get; set; }

        public static IAsyncOperation<GeolocationAccessStatus> RequestAccessAsync()
        {
            return new FinishedOperation<GeolocationAccessStatus>(() => Position.HasValue ? GeolocationAccessStatus.Allowed : GeolocationAccessStatus.Denied);
        }

        /// <summary>
        /// maximumAge, timeout and DesiredAccuracy are ignored in this stub, unlike the Windows
        /// Runtime, where they limit the age of a cached position and how long the call waits.
        /// </summary>
        public IAsyncOperation<Geoposition> GetGeopositionAsync(TimeSpan maximumAge, TimeSpan timeout)
        {
            return new FinishedOperation<Geoposition>(() =>
            {
                var known = Position;
                if (!known.HasValue) throw new UnauthorizedAccessException("Access to the location is denied.");
                return new Geoposition(new Geocoordinate(new Geopoint(known.Value)));
            });
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass { Location }

    public enum DeviceAccessStatus { Unspecified, Allowed, DeniedByUser, DeniedBySystem }

    public sealed class DeviceAccessInformation
    {
        /// <summary>
        /// deviceClass is ignored in this stub; every instance reports the one location status.
        /// </summary>
        public static DeviceAccessInformation CreateFromDeviceClass(DeviceClass deviceClass)
        {
            return new DeviceAccessInformation();
        }

        public DeviceAccessStatus CurrentStatus
        {
            get
            {
                return Geolocation.Geolocator.Position.HasValue ? DeviceAccessStatus.Allowed : DeviceAccessStatus.DeniedBySystem;
            }
        }
    }
}
