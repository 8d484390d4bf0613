// DCTdll: the native fingerprint library that DCT.cs calls. For each picture it makes a 64-bit
// DCT fingerprint, and CreateHashesMeta also reads the GPS place and the shot date from EXIF.
#define STB_IMAGE_IMPLEMENTATION
#define STBI_ONLY_JPEG
#define STBI_ONLY_PNG
#define STBI_ONLY_GIF
#include <stb_image.h>
#include <libexif/exif-data.h>

#include <algorithm>
#include <atomic>
#include <cmath>
#include <codecvt>
#include <cstdint>
#include <cstdio>
#include <ctime>
#include <locale>
#include <new>
#include <string>
#include <vector>

#ifdef _WIN32
#define DCT_API extern "C" __declspec(dllexport)
#define DCT_CALL __stdcall
#define timegm _mkgmtime
#else
#define DCT_API extern "C" __attribute__((visibility("default")))
#define DCT_CALL
#endif

// The BOOL that DllImport expects for a bool return: 4 bytes.
typedef int32_t BOOL32;

static const int N = 32;
static double dctMatrix[N][N];
static std::atomic<bool> cancelled(false);
static std::atomic<uint64_t> currentValue(0);

DCT_API void DCT_CALL ph_dct_matrix_init()
{
    const double pi = std::acos(-1.0);
    for (int u = 0; u < N; u++)
    {
        double scale = std::sqrt((u == 0 ? 1.0 : 2.0) / N);
        for (int x = 0; x < N; x++)
        {
            dctMatrix[u][x] = scale * std::cos(pi * (2 * x + 1) * u / (2.0 * N));
        }
    }
}

DCT_API void DCT_CALL SetCancel()
{
    cancelled = true;
}

DCT_API uint64_t DCT_CALL GetCurrentValue()
{
    return currentValue;
}

DCT_API uint64_t DCT_CALL ph_hamming_distance(uint64_t left, uint64_t right)
{
    uint64_t bits = left ^ right;
    uint64_t count = 0;
    for (; bits != 0; bits &= bits - 1)
    {
        count++;
    }
    return count;
}

// Paths come as UTF-16 on every platform: wchar_t is 2 bytes on Windows, and the UTF-8 form is
// opened elsewhere.
static std::vector<unsigned char> ReadAll(const char16_t* path)
{
    std::vector<unsigned char> data;
#ifdef _WIN32
    FILE* file = _wfopen(reinterpret_cast<const wchar_t*>(path), L"rb");
#else
    FILE* file = std::fopen(std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t>().to_bytes(path).c_str(), "rb");
#endif
    if (file == nullptr)
    {
        return data;
    }
    unsigned char buffer[65536];
    size_t got;
    while ((got = std::fread(buffer, 1, sizeof(buffer), file)) > 0)
    {
        data.insert(data.end(), buffer, buffer + got);
    }
    std::fclose(file);
    return data;
}

// Averages each value in place with its neighbours up to 3 steps away along one direction, over
// the neighbours inside the picture. Run along rows and then columns it is the 7x7 mean filter.
static void Mean7(std::vector<float>& values, int length, int lines, int step, int lineStep)
{
    std::vector<float> line(length);
    for (int l = 0; l < lines; l++)
    {
        float* start = &values[(size_t)l * lineStep];
        for (int i = 0; i < length; i++)
        {
            line[i] = start[(size_t)i * step];
        }
        for (int i = 0; i < length; i++)
        {
            int from = std::max(0, i - 3);
            int to = std::min(length - 1, i + 3);
            float sum = 0;
            for (int k = from; k <= to; k++)
            {
                sum += line[k];
            }
            start[(size_t)i * step] = sum / (to - from + 1);
        }
    }
}

// Grey levels, the 7x7 mean filter, 32x32, the DCT, then one bit for each coefficient of the 8x8
// block from row and column 1 that lies above the median of those 64.
static bool Fingerprint(const std::vector<unsigned char>& data, uint64_t& hash)
{
    int w, h, channels;
    unsigned char* pixels = stbi_load_from_memory(data.data(), (int)data.size(), &w, &h, &channels, 3);
    if (pixels == nullptr)
    {
        return false;
    }
    std::vector<float> grey((size_t)w * h);
    for (size_t i = 0; i < grey.size(); i++)
    {
        grey[i] = 0.299f * pixels[i * 3] + 0.587f * pixels[i * 3 + 1] + 0.114f * pixels[i * 3 + 2];
    }
    stbi_image_free(pixels);
    Mean7(grey, w, h, 1, w);
    Mean7(grey, h, w, w, 1);

    // Each of the 32x32 cells is the mean of the block of pixels it covers.
    double small[N][N];
    for (int ty = 0; ty < N; ty++)
    {
        int y0 = ty * h / N, y1 = std::max(y0 + 1, (ty + 1) * h / N);
        for (int tx = 0; tx < N; tx++)
        {
            int x0 = tx * w / N, x1 = std::max(x0 + 1, (tx + 1) * w / N);
            double sum = 0;
            for (int y = y0; y < y1; y++)
            {
                for (int x = x0; x < x1; x++)
                {
                    sum += grey[(size_t)y * w + x];
                }
            }
            small[ty][tx] = sum / ((y1 - y0) * (x1 - x0));
        }
    }

    // The DCT is C * small * C^T, of which only rows and columns 1 to 8 are needed.
    double rows[N][N];
    for (int u = 1; u <= 8; u++)
    {
        for (int x = 0; x < N; x++)
        {
            rows[u][x] = 0;
            for (int y = 0; y < N; y++)
            {
                rows[u][x] += dctMatrix[u][y] * small[y][x];
            }
        }
    }
    std::vector<double> coeffs;
    for (int u = 1; u <= 8; u++)
    {
        for (int v = 1; v <= 8; v++)
        {
            double sum = 0;
            for (int x = 0; x < N; x++)
            {
                sum += rows[u][x] * dctMatrix[v][x];
            }
            coeffs.push_back(sum);
        }
    }
    std::vector<double> sorted(coeffs);
    std::sort(sorted.begin(), sorted.end());
    double median = (sorted[31] + sorted[32]) / 2;
    hash = 0;
    for (int i = 0; i < 64; i++)
    {
        if (coeffs[i] > median)
        {
            hash |= 1ULL << i;
        }
    }
    return true;
}

// Reads count rationals of a GPS tag into values; false when the tag is missing or shorter.
// libexif names the GPS tags as plain numbers, so tag is an int.
static bool Rationals(ExifData* exif, int tag, double* values, unsigned count)
{
    ExifEntry* entry = exif_content_get_entry(exif->ifd[EXIF_IFD_GPS], (ExifTag)tag);
    if (entry == nullptr || entry->format != EXIF_FORMAT_RATIONAL || entry->components < count)
    {
        return false;
    }
    for (unsigned i = 0; i < count; i++)
    {
        ExifRational r = exif_get_rational(entry->data + i * 8, exif_data_get_byte_order(exif));
        values[i] = r.denominator == 0 ? 0 : (double)r.numerator / r.denominator;
    }
    return true;
}

// The first byte of a GPS reference tag: 'N', 'S', 'E' or 'W' for the place, 1 for an altitude
// below sea level.
static unsigned char Ref(ExifData* exif, int tag)
{
    ExifEntry* entry = exif_content_get_entry(exif->ifd[EXIF_IFD_GPS], (ExifTag)tag);
    return entry == nullptr || entry->size == 0 ? 0 : entry->data[0];
}

// Degrees, minutes and seconds as signed decimal degrees, negative where the reference tag holds
// negativeRef ('S' or 'W'). Without the tag, value keeps what it had.
static void Degrees(ExifData* exif, int tag, int refTag, char negativeRef, double& value)
{
    double v[3];
    if (Rationals(exif, tag, v, 3))
    {
        value = (v[0] + v[1] / 60 + v[2] / 3600) * (Ref(exif, refTag) == negativeRef ? -1 : 1);
    }
}

// Fills in only what the EXIF data holds, so the other values keep what the caller put there.
static void ReadMeta(const std::vector<unsigned char>& data, double& latitude, double& longitude, double& altitude, uint64_t& date)
{
    ExifData* exif = exif_data_new();
    // Following the specification would add missing tags with made-up values.
    exif_data_unset_option(exif, EXIF_DATA_OPTION_FOLLOW_SPECIFICATION);
    exif_data_load_data(exif, data.data(), (unsigned)data.size());
    Degrees(exif, EXIF_TAG_GPS_LATITUDE, EXIF_TAG_GPS_LATITUDE_REF, 'S', latitude);
    Degrees(exif, EXIF_TAG_GPS_LONGITUDE, EXIF_TAG_GPS_LONGITUDE_REF, 'W', longitude);
    double metres;
    if (Rationals(exif, EXIF_TAG_GPS_ALTITUDE, &metres, 1))
    {
        altitude = metres * (Ref(exif, EXIF_TAG_GPS_ALTITUDE_REF) == 1 ? -1 : 1);
    }
    // "YYYY:MM:DD HH:MM:SS" becomes seconds since 1970, read as UTC.
    ExifEntry* entry = exif_content_get_entry(exif->ifd[EXIF_IFD_EXIF], EXIF_TAG_DATE_TIME_ORIGINAL);
    std::tm t = {};
    if (entry != nullptr && entry->size >= 19 && std::sscanf(std::string((const char*)entry->data, 19).c_str(), "%d:%d:%d %d:%d:%d",
        &t.tm_year, &t.tm_mon, &t.tm_mday, &t.tm_hour, &t.tm_min, &t.tm_sec) == 6)
    {
        t.tm_year -= 1900;
        t.tm_mon -= 1;
        std::time_t seconds = timegm(&t);
        if (seconds > 0)
        {
            date = (uint64_t)seconds;
        }
    }
    exif_data_unref(exif);
}

// Works through the items in order until done or cancelled. Without metadata arrays only the
// fingerprints are made.
static BOOL32 Run(const char16_t** items, uint64_t* hashes, double* latitudes, double* longitudes, double* altitudes, uint64_t* dates, uint64_t size)
{
    cancelled = false;
    currentValue = 0;
    for (uint64_t i = 0; i < size; i++)
    {
        if (cancelled)
        {
            return 0;
        }
        try
        {
            std::vector<unsigned char> data = ReadAll(items[i]);
            Fingerprint(data, hashes[i]);
            if (latitudes != nullptr && !data.empty())
            {
                ReadMeta(data, latitudes[i], longitudes[i], altitudes[i], dates[i]);
            }
        }
        catch (const std::bad_alloc&)
        {
            // A picture too large for memory keeps the values it had; no exception may leave
            // this library.
        }
        currentValue++;
    }
    return 1;
}

DCT_API BOOL32 DCT_CALL CreateHashes(const char16_t** items, uint64_t* hashes, uint64_t size)
{
    return Run(items, hashes, nullptr, nullptr, nullptr, nullptr, size);
}

DCT_API BOOL32 DCT_CALL CreateHashesMeta(const char16_t** items, uint64_t* hashes, double* latitudes, double* longitudes,
    double* altitudes, uint64_t* dates, uint64_t size)
{
    return Run(items, hashes, latitudes, longitudes, altitudes, dates, size);
}
