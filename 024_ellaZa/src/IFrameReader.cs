using System;
using System.Collections.Generic;
using System.IO;
using zalleLixSkeletonModels;

internal interface IFrameReader
{
    bool IsValid();
    int GetLength();
    byte[] GetBytes();
    IOException GetError();
    void Locate(int frameIndex, int position, out int offset, out int length);
    TimeSpan? GetTimestamp(int frameIndex, int position);
}

internal interface IFrameSession : IDisposable
{
    IVideoFrame GetVideoFrame();
    ISkeletonBatch GetSkeletonFrames();
    int GetFrameCount();
    DateTime GetTimestamp();
    IFrameReader GetReader();
    bool IsFrameReady(int frameIndex);
    bool IsComplete();
    bool HasErrors();
}

internal interface ISkeletonFrame
{
    SkeletonModel GetSkeletonModel();
    int GetFrameIndex();
    int GetBodyCount();
}

internal interface IFrameInfo
{
    bool IsValid();
    bool IsKeyFrame();
    int GetSequenceNumber();
    string GetLabel();
}

internal interface ISkeletonBatch : IByteSource
{
    IReadOnlyList<ISkeletonGroup> GetSkeletons();
}

internal interface ISkeletonGroup : IByteSource
{
    IReadOnlyList<IByteSource> GetMembers();
}

internal interface ISkeletonCatalog
{
    IReadOnlyList<ActorHeightData> GetActorHeights();
    IReadOnlyList<TakeData> GetTakes();
}

internal interface IVideoFrame : IByteSource
{
    ChannelInfo GetFrameInfo();
    double GetMinValue();
    string GetSourceName();
    IReadOnlyList<double?> GetSamples();
    IReadOnlyList<IFrameContainer> GetSegments();
}

internal interface IFrameContainer : IByteSource
{
    TrackKind GetFormat();
    IReadOnlyList<IKeyedItem> GetItems();
}
