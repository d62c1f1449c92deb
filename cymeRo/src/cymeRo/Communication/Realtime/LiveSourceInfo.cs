/*
 * Describes one advertised live source: its identity, service endpoint, camera count and
 * resolution, orientation, API version and place in a parent/child hierarchy. Only the private
 * readonly fields marked DataMember are serialized, so their names make up the data contract.
 * Properties mostly return fields as stored; HostName falls back to the endpoint address, and
 * IsParent, IsChild and IsParentOf derive the hierarchy from childrenCount and
 * parentAdvertisingId. Equality and hashing are by value over every field except isPortrait.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace cymeRo.Communication.Realtime
{
    [DataContract]
    internal class LiveSourceInfo : INetworkIdentity, IEquatable<LiveSourceInfo>
    {
        /// <summary>
        /// Identity that child sources store as their parentAdvertisingId; IsParentOf matches on
        /// it.
        /// </summary>
        [DataMember]
        private readonly Guid advertisingId;
        /// <summary>
        /// May be null or empty; the HostName property then falls back to the endpoint address.
        /// </summary>
        [DataMember]
        private readonly string hostName;
        /// <summary>
        /// HostName, IPAddress, Equals and GetHashCode all dereference this, so it must be
        /// non-null.
        /// </summary>
        [DataMember]
        private readonly IPEndPoint serviceEndPoint;
        [DataMember]
        private readonly int cameraCount;
        [DataMember]
        private readonly int cameraResolutionWidth;
        [DataMember]
        private readonly int cameraResolutionHeight;
        /// <summary>
        /// Not compared by Equals and not hashed, so two sources differing only here count as
        /// equal.
        /// </summary>
        [DataMember]
        private readonly bool isPortrait;
        /// <summary>
        /// Any value above zero makes IsParent true.
        /// </summary>
        [DataMember]
        private readonly int childrenCount;
        /// <summary>
        /// Having a value makes IsChild true.
        /// </summary>
        [DataMember]
        private readonly Guid? parentAdvertisingId;
        [DataMember]
        private readonly int? orderIndexAmongSiblings;
        /// <summary>
        /// Equals and GetHashCode call methods on this, so it must be non-null.
        /// </summary>
        [DataMember]
        private readonly Version apiVersion;

        /// <summary>
        /// Stores every argument as given, with no validation.
        /// </summary>
        public LiveSourceInfo(
            Guid advertisingId,
            string hostName, 
            IPEndPoint serviceEndPoint, 
            int cameraCount, 
            int cameraResolutionWidth, 
            int cameraResolutionHeight, 
            bool isPortrait,
            int childrenCount,
            Guid? parentAdvertisingId,
            int? orderIndexAmongSiblings,
            Version apiVersion)
        {
            this.advertisingId = advertisingId;
            this.hostName = hostName;
            this.serviceEndPoint = serviceEndPoint;
            this.cameraCount = cameraCount;
            this.cameraResolutionWidth = cameraResolutionWidth;
            this.cameraResolutionHeight = cameraResolutionHeight;
            this.isPortrait = isPortrait;
            this.childrenCount = childrenCount;
            this.parentAdvertisingId = parentAdvertisingId;
            this.orderIndexAmongSiblings = orderIndexAmongSiblings;
            this.apiVersion = apiVersion;
        }

        public Guid AdvertisingId
        {
            get { return this.advertisingId; }
        }

        public string HostName
        {
            get
            {
                // An empty or null stored name yields the endpoint address as text, so callers
                // always get something to show.
                return string.IsNullOrEmpty(hostName) ? serviceEndPoint.Address.ToString() : hostName;
            }
        }
        
        public IPAddress IPAddress
        {
            get { return this.serviceEndPoint.Address; }
        }

        public IPEndPoint ServiceEndPoint
        {
            get{ return this.serviceEndPoint; }
        }

        public int CameraCount
        {
            get { return this.cameraCount; }
        }

        public int CameraResolutionWidth
        {
            get { return this.cameraResolutionWidth; }
        }

        public int CameraResolutionHeight
        {
            get { return this.cameraResolutionHeight; }
        }

        public bool IsPortrait
        {
            get { return this.isPortrait; }
        }

        public int ChildrenCount
        {
            get { return this.childrenCount; }
        }

        public Guid? ParentAdvertisingId
        {
            get { return this.parentAdvertisingId; }
        }

        public int? OrderIndexAmongSiblings
        {
            get { return this.orderIndexAmongSiblings;}
        }

        public Version APIVersion
        {
            get { return this.apiVersion; }
        }

        public bool IsParent
        {
            get { return childrenCount > 0; }
        }

        public bool IsChild
        {
            get { return parentAdvertisingId.HasValue; }
        }

        /// <summary>
        /// Needs both sides of the link: this must report children, the other source must be
        /// non-null and a child, and its parent id must equal this advertising id. For example, a
        /// parent with id G and childrenCount 2 is the parent of a child whose ParentAdvertisingId
        /// is G, but a source with id G and childrenCount 0 is not, even when the ids match.
        /// </summary>
        public bool IsParentOf(LiveSourceInfo liveSource)
        {
            return this.IsParent && liveSource != null && liveSource.IsChild
                && liveSource.ParentAdvertisingId == this.AdvertisingId;
        }

        public override string ToString()
        {
            // Prints the raw hostName field, so a missing name shows empty here rather than the
            // address fallback.
            return String.Format(
                "HostName: {0}, ServiceEndpoint: {1}, APIVersion: {2}, CameraCount: {3}, CameraResolutionWidth: {4}, CameraResolutionHeight: {5}, ChildCount: {6}, OrderIndex: {7}, ParentAdvertisingId: {8}",
                hostName, serviceEndPoint, apiVersion, cameraCount, cameraResolutionWidth, cameraResolutionHeight, childrenCount, parentAdvertisingId, orderIndexAmongSiblings);
        }

        #region Equality members
        public bool Equals(LiveSourceInfo other)
        {
            if ((object)other == null)
            {
                return false;
            }

            // Compares the raw hostName, so null and empty differ even though HostName returns the
            // same text for both; the nullable fields compare equal when both are null.
            return this.advertisingId.Equals(other.advertisingId) &&
                (this.hostName == other.hostName) &&
                this.serviceEndPoint.Equals(other.serviceEndPoint) &&
                (this.cameraCount == other.cameraCount) &&
                (this.cameraResolutionWidth == other.cameraResolutionWidth) &&
                (this.cameraResolutionHeight == other.cameraResolutionHeight) &&
                (this.childrenCount == other.childrenCount) && 
                (this.parentAdvertisingId == other.parentAdvertisingId) &&
                (this.orderIndexAmongSiblings == other.orderIndexAmongSiblings) &&
                this.apiVersion.Equals(other.apiVersion);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as LiveSourceInfo);
        }

        public override int GetHashCode()
        {
            // Null nullable fields hash as Guid.Empty and -1, and a null host name as an empty
            // string; equal instances have identical fields and so equal hashes.
            return this.advertisingId.GetHashCode() ^
                (this.hostName ?? string.Empty).GetHashCode() ^
                this.serviceEndPoint.GetHashCode() ^
                this.cameraCount ^
                this.cameraResolutionWidth ^
                this.cameraResolutionHeight ^
                this.childrenCount ^
                (this.parentAdvertisingId ?? Guid.Empty).GetHashCode() ^
                (this.orderIndexAmongSiblings ?? -1) ^
                this.apiVersion.GetHashCode();
        }

        /// <summary>
        /// The object casts keep these null checks from calling this operator again: two nulls are
        /// equal, and null against a non-null instance is not.
        /// </summary>
        public static bool operator ==(LiveSourceInfo left, LiveSourceInfo right)
        {
            if ((object)left != null)
            {
                return left.Equals(right);
            }

            return (object)right == null;
        }

        public static bool operator !=(LiveSourceInfo left, LiveSourceInfo right)
        {
            return !(left == right);
        }

        #endregion
    }
}
