/*
 * Tachograph file formats; TGD is 0, DDD is 1 and V1B is 2.
 */
namespace Zalrodex;

public enum TACHO_FILE_FORMAT
{
    TGD, DDD, V1B
};
