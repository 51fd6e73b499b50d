/* Stand-in for kernel32.dll's GetDriveTypeW on Linux, reached under Mono through the dllmap in
   Zallalia.JinglePlayer.exe.config (src/App.config). Answers as Windows' GetDriveType does for
   the root given (UTF-16, as Mono passes it), from the file system statfs reports there. */
#include <iconv.h>
#include <linux/magic.h>
#include <stdint.h>
#include <sys/vfs.h>

enum { DRIVE_NO_ROOT_DIR = 1, DRIVE_FIXED = 3, DRIVE_REMOTE = 4, DRIVE_CDROM = 5, DRIVE_RAMDISK = 6 };

unsigned GetDriveTypeW(const uint16_t *root)
{
    char path[4096], *in = (char *)root, *out = path;
    size_t inLeft = 0, outLeft = sizeof path - 1;
    while (root[inLeft / 2]) inLeft += 2;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t done = iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    *out = 0;
    struct statfs fs;
    if (done == (size_t)-1 || statfs(path, &fs) != 0) return DRIVE_NO_ROOT_DIR;
    switch ((uint32_t)fs.f_type) {
    case NFS_SUPER_MAGIC: case SMB_SUPER_MAGIC: case CIFS_SUPER_MAGIC: case SMB2_SUPER_MAGIC: case FUSE_SUPER_MAGIC:
    case CODA_SUPER_MAGIC: case AFS_SUPER_MAGIC: case AFS_FS_MAGIC: case NCP_SUPER_MAGIC: case V9FS_MAGIC: case CEPH_SUPER_MAGIC:
        return DRIVE_REMOTE;
    case TMPFS_MAGIC: case RAMFS_MAGIC: return DRIVE_RAMDISK;
    case ISOFS_SUPER_MAGIC: case UDF_SUPER_MAGIC: return DRIVE_CDROM;
    default: return DRIVE_FIXED; /* ext4, xfs, btrfs, overlay and other local disks */
    }
}
