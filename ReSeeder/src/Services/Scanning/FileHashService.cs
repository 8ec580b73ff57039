using System.Diagnostics;
using System.IO;
using ReSeeder.Models;
using ReSeeder.Services.Data;
using ReSeeder.Services.Logging;

namespace ReSeeder.Services.Scanning;

/// <summary>
/// 미디어 파일 해시 생성 서비스.
/// c-ren 방식: 표준 피스 크기별 첫 번째 피스의 SHA1만 저장.
/// </summary>
public class FileHashService
{
    private readonly LogService _log;
    private readonly DatabaseService _db;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Every value in StandardPieceLengths must be at most this size, because hashes slice this
    /// buffer.
    /// </summary>
    private const int MaxReadSize = 32 * 1024 * 1024; // 32 MB (표준 피스 크기와 일치)

    public bool IsRunning { get; private set; }
    public string CurrentFileName { get; private set; } = "";
    public double CurrentFileProgress { get; private set; }
    public long CurrentFileSize { get; private set; }
    public int FilesTotal { get; private set; }
    public int FilesCompleted { get; private set; }

    public event Action? Started;
    public event Action? Stopped;
    public event Action? ProgressChanged;

    public FileHashService(LogService log, DatabaseService db)
    {
        _log = log;
        _db = db;
    }

    /// <summary>
    /// 전체 미디어 파일에 대해 피스별 SHA1을 생성합니다.
    /// 해시가 없거나 변경된 파일만 처리합니다.
    /// hash_cache 검색으로 동일 파일은 해시 생성을 건너뜁니다.
    /// </summary>
    public async Task HashAllMediaFilesAsync(IReadOnlyList<MediaFile> mediaFiles)
    {
        // A second concurrent call returns immediately instead of starting a parallel run.
        if (IsRunning) return;
        _cts = new CancellationTokenSource();
        IsRunning = true;
        CurrentFileProgress = 0;
        FilesCompleted = 0;
        Started?.Invoke();

        var token = _cts.Token;
        var needHash = new List<MediaFile>();

        // ── Performance counters ──
        var swTotal = Stopwatch.StartNew();
        long msCacheLookup = 0, msCacheVerify16k = 0, msCacheUpdateDb = 0;
        long msCompute = 0, msSaveDb = 0;
        long totalBytesHashed = 0;
        int cntCacheHit = 0, cntCacheMiss = 0;

        // Step 1: hash_cache 검색으로 중복 파일 처리 (c-ren 방식)
        foreach (var mf in mediaFiles)
        {
            if (token.IsCancellationRequested) break;

            // Incremental: pre-check DateModified for files that already have hashes
            if (mf.HasHashes && mf.DateModified.HasValue)
            {
                try
                {
                    var preFi = new FileInfo(mf.FilePath);
                    if (preFi.Exists && preFi.Length == mf.FileSize &&
                        preFi.LastWriteTimeUtc == mf.DateModified.Value)
                        continue; // unchanged — skip reading/hashing
                }
                catch { continue; }
            }

            // hash_cache에서 동일 파일명+사이즈 검색
            if (!mf.HasHashes)
            {
                // A cache entry is accepted only when the SHA-1 of the file's first 16,384 bytes
                // matches. Shorter files give null here and are always hashed.
                try
                {
                    var fi = new FileInfo(mf.FilePath);
                    if (fi.Exists)
                    {
                        var swLookup = Stopwatch.StartNew();
                        var cached = await _db.FindHashCacheAsync(fi.Name, fi.Length);
                        msCacheLookup += swLookup.ElapsedMilliseconds;

                        if (cached != null)
                        {
                            // 무결성 검증용으로 0~16KB를 직접 읽어 확인
                            var swVerify = Stopwatch.StartNew();
                            var sha16 = await ComputeSingleSha1Async(mf.FilePath, 16384, token);
                            msCacheVerify16k += swVerify.ElapsedMilliseconds;

                            if (sha16 != null && sha16 == cached.Sha1_16k)
                            {
                                // 캐시 히트: 해시 슬롯 전체 복사
                                for (int i = 0; i < 12; i++)
                                    mf.SetHashByIndex(i, cached.GetHashByIndex(i));
                                // Recording the write time lets the next run's pre-check skip this
                                // file.
                                mf.DateModified = fi.LastWriteTimeUtc; // track for incremental
                                var swUpd = Stopwatch.StartNew();
                                await _db.UpdateMediaFileHashesAsync(mf.Id, mf);
                                msCacheUpdateDb += swUpd.ElapsedMilliseconds;
                                cntCacheHit++;
                                continue; // 해시 생성 건너뜀
                            }
                        }
                        cntCacheMiss++;
                    }
                }
                catch { }
            }

            needHash.Add(mf);
        }

        FilesTotal = needHash.Count;
        // This early exit must also clear IsRunning and fire Stopped, or later calls would return
        // at the guard.
        if (needHash.Count == 0) // 모든 파일이 이미 해시 있음
        {
            _log.Info(LocalizationService.T("Log.AllMediaAlreadyHashed"));
            IsRunning = false;
            Stopped?.Invoke();
            return;
        }
        _log.Info(LocalizationService.T("Log.HashingStarted", needHash.Count, mediaFiles.Count));

        // Step 2: 실제 해시 생성이 필요한 파일만 처리 (순차 처리 - 디스크 I/O 경합 방지)
        foreach (var mf in needHash)
        {
            if (token.IsCancellationRequested) break;

            var fi = new FileInfo(mf.FilePath);
            if (!fi.Exists)
            {
                _log.Warn(LocalizationService.T("Log.FileNotFound", mf.FileName));
                // A missing file still counts, so FilesCompleted can reach FilesTotal.
                FilesCompleted++;
                continue;
            }

            CurrentFileName = mf.FileName;
            CurrentFileSize = fi.Length;
            CurrentFileProgress = 0;
            ProgressChanged?.Invoke();

            // Incremented before hashing, so progress reads 1/N. Both cancellation paths below
            // undo this.
            FilesCompleted++; // 진행률은 1-based로 표시 (1/N부터 시작)
            _log.Info(LocalizationService.T("Log.HashingProgress", FilesCompleted, needHash.Count, mf.FileName, Helpers.SizeFormatter.Format(fi.Length)));

            try
            {
                var swCompute = Stopwatch.StartNew();
                await ComputeAllHashesAsync(mf, fi, token);
                msCompute += swCompute.ElapsedMilliseconds;
                // Matches what ComputeAllHashesAsync reads, which is at most 32 MB per file.
                totalBytesHashed += Math.Min(fi.Length, MaxReadSize);

                // ComputeAllHashesAsync returns quietly on cancellation with its slots not fully
                // set. Breaking here keeps those partial hashes out of the database and the cache.
                if (token.IsCancellationRequested) { FilesCompleted--; break; }

                // Track DateModified for incremental scanning
                mf.DateModified = fi.LastWriteTimeUtc;

                var swDb = Stopwatch.StartNew();
                await _db.UpdateMediaFileHashesAsync(mf.Id, mf);
                // Saving to the cache lets later runs on an identical file skip hashing via the 16
                // KB check.
                await _db.SaveHashCacheAsync(mf); // hash_cache에 저장 (c-ren: hash_mediafile_cache)
                msSaveDb += swDb.ElapsedMilliseconds;

                CurrentFileProgress = 1.0;
                ProgressChanged?.Invoke();
            }
            catch (OperationCanceledException)
            {
                FilesCompleted--; // the file in progress was not finished
                break;
            }
            catch (Exception ex)
            {
                // Other failures are logged, and the loop continues with the file still counted as
                // completed.
                _log.Warn(LocalizationService.T("Log.HashError", mf.FileName, ex.Message));
            }
        }

        if (token.IsCancellationRequested)
        {
            _log.Warn(LocalizationService.T("Log.HashingInterrupted", FilesCompleted, needHash.Count));
        }
        else
        {
            _log.Success(LocalizationService.T("Log.HashingCompleted", FilesCompleted, needHash.Count));
        }

        // ── Performance report ──
        swTotal.Stop();
        double mbHashed = totalBytesHashed / (1024.0 * 1024.0);
        // For example, 512 MB hashed in 4,000 ms of compute gives 128.0 MB/s.
        double throughput = msCompute > 0 ? (mbHashed / (msCompute / 1000.0)) : 0;
        DebugLog.Write($"[HASH-PERF] total={swTotal.ElapsedMilliseconds}ms, " +
            $"cacheHit={cntCacheHit}, cacheMiss={cntCacheMiss}, hashed={needHash.Count}, " +
            $"cacheLookup={msCacheLookup}ms, verify16k={msCacheVerify16k}ms, cacheUpdate={msCacheUpdateDb}ms, " +
            $"compute={msCompute}ms ({mbHashed:F0}MB, {throughput:F1}MB/s), saveDb={msSaveDb}ms");

        CurrentFileProgress = 0;
        CurrentFileName = "";
        IsRunning = false;
        Stopped?.Invoke();
    }

    /// <summary>
    /// HashCache에서 이미 해시를 가지고 있는 파일의 해시를 복원합니다.
    /// 스캔 후 즉시 호출하여 해시 되돌림 문제를 방지합니다.
    /// </summary>
    public async Task<int> RestoreHashesFromCacheAsync(IReadOnlyList<MediaFile> mediaFiles)
    {
        int restored = 0;
        int processed = 0;
        int total = mediaFiles.Count;

        foreach (var mf in mediaFiles)
        {
            if (mf.HasHashes) { processed++; continue; }
            try
            {
                var fi = new FileInfo(mf.FilePath);
                if (!fi.Exists) { processed++; continue; }

                var cached = await _db.FindHashCacheAsync(fi.Name, fi.Length);
                if (cached == null) { processed++; ProgressChanged?.Invoke(); continue; }

                // The same 16 KB integrity check as in HashAllMediaFilesAsync.
                var sha16 = await ComputeSingleSha1Async(mf.FilePath, 16384, CancellationToken.None);
                if (sha16 != null && sha16 == cached.Sha1_16k)
                {
                    for (int i = 0; i < 12; i++)
                        mf.SetHashByIndex(i, cached.GetHashByIndex(i));
                    mf.DateModified = fi.LastWriteTimeUtc; // track for incremental
                    await _db.UpdateMediaFileHashesAsync(mf.Id, mf);
                    restored++;
                }
            }
            catch (Exception ex)
            {
                DebugLog.Write($"RestoreHashesFromCacheAsync EXCEPTION file={mf.FilePath}: {ex.Message}");
            }
            processed++;
            FilesCompleted = processed;
            FilesTotal = total;
            CurrentFileName = Path.GetFileName(mf.FilePath);
            // Example: 30 of 120 processed gives 0.25.
            CurrentFileProgress = total > 0 ? (double)processed / total : 0;
            ProgressChanged?.Invoke();
        }

        return restored;
    }

    public void Cancel() => _cts?.Cancel();

    /// <summary>
    /// 파일 앞부분(최대 32MB)을 한 번만 읽어 각 표준 피스 크기의
    /// 첫 번째 피스의 SHA1을 모두 생성합니다. 파일을 여러 번 읽지 않아 디스크 I/O가 1회로 줄어듭니다.
    /// </summary>
    private async Task ComputeAllHashesAsync(MediaFile mf, FileInfo fi, CancellationToken token)
    {
        // The int cast cannot overflow, because the value is capped at 32 MB.
        int readSize = (int)Math.Min(fi.Length, MaxReadSize);
        var buffer = new byte[readSize];

        // FileStream 명시적 생성으로 버퍼/쉐어링 제어, using으로 해제.
        using var stream = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576);

        int totalRead = 0;
        while (totalRead < readSize)
        {
            // Returns without setting any slot, and the caller checks the token before saving.
            if (token.IsCancellationRequested) return;
            int count = await stream.ReadAsync(buffer.AsMemory(totalRead, readSize - totalRead), token);
            // Zero means end of stream, so the file is shorter than its reported length.
            if (count == 0) break;
            totalRead += count;
            CurrentFileProgress = (double)totalRead / readSize;
            ProgressChanged?.Invoke();
        }

        // 각 표준 피스 크기의 첫 번째 피스 SHA1 계산 (메모리 버퍼 슬라이싱, 디스크 I/O 없음)
        for (int i = 0; i < MediaFile.StandardPieceLengths.Length; i++)
        {
            var pieceLen = MediaFile.StandardPieceLengths[i];
            // A null slot is why lookups by piece length can yield no hash for small files.
            if (fi.Length < pieceLen)
            {
                mf.SetHashByIndex(i, null);
                continue; // 피스 크기보다 파일이 작으면 해당 슬롯은 NULL
            }
            // Slot i always corresponds to StandardPieceLengths[i], and cache copies rely on that
            // order.
            var hashData = System.Security.Cryptography.SHA1.HashData(buffer.AsSpan(0, pieceLen));
            // Lowercase hex lets callers compare with plain ordinal equality.
            mf.SetHashByIndex(i, Convert.ToHexString(hashData).ToLowerInvariant());
        }
    }

    /// <summary>
    /// 단일 표준 피스 크기의 첫 번째 피스 SHA1 계산.
    /// 파일이 지정 길이보다 짧으면 null을 반환합니다.
    /// </summary>
    private static async Task<string?> ComputeSingleSha1Async(string filePath, int length, CancellationToken token)
    {
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Files shorter than the requested length return null, so they can never verify a
            // cache entry.
            if (stream.Length < length) return null;

            var buffer = new byte[length];

            int totalRead = 0;
            while (totalRead < length)
            {
                int bytesRead = await stream.ReadAsync(buffer.AsMemory(totalRead, length - totalRead), token);
                if (bytesRead == 0) break;
                totalRead += bytesRead;
            }

            var hashData = System.Security.Cryptography.SHA1.HashData(buffer.AsSpan(0, totalRead));
            return Convert.ToHexString(hashData).ToLowerInvariant();
        }
        catch
        {
            // Any failure, cancellation included, yields null, which callers treat like a
            // mismatch.
            return null;
        }
    }
}
