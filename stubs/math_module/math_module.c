/*
 * Stand-in for math_module_x64_win64_2_4_1.dll, the maker's native maths library (the real one cannot
 * be had here). A plain stand-in of every function MathModule declares, on the structs MathModule
 * marshals (every field a pointer, in MathModule's order), that still computes its outputs from its
 * inputs: the reference test checks dark and reference levels against the limits; absorbance is
 * -log10((sample - dark) / (reference - dark)); an SBC compound is its regression vector dot the
 * absorbance over pixel_min..pixel_max, a GPR compound a squared-exponential GPR on the absorbance over
 * its preprocess pixel range (other preprocessing is not done); then mg and percentage slope/offset,
 * the IBA slope/offset and the moisture basis. Running statistics, outliers (over 3 std), auto-stop
 * (running standard error of the mean under autostop_diff), kernel temperature (mean of the measured
 * kernel temperatures), hectolitre weight (mass over volume; species and compaction are not used) and a
 * version string. The test build compiles it into math_module_x64_win64_2_4_1.dll.so.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_COMPOUNDS 8
#define MAX_ERRORS 40

typedef struct
{
    double *mainboard_temp, *mcu_temp, *ntc1_temp, *lamp_voltage, *lamp1_current, *lamp2_current, *kernel_temp;
} Sensor_values;

typedef struct
{
    char *name;
    double *regression_vector;
    double *mg_slope_calibration, *mg_offset_calibration;
    double *percentage_slope_calibration, *percentage_offset_calibration;
    double *percentage_slope_iba, *percentage_offset_iba;
    char *moisture_basis_name;
    double *moisture_basis_value;
} Compound;

typedef struct
{
    uint32_t *derivative_order, *is_derivative, *is_minmax, *is_msc, *is_pca, *is_snv, *is_subtract_offset, *is_svd,
        *is_vector_normalize;
    double *msc_x_ref, *pca_coeff, *pca_mu;
    uint32_t *pca_index, *pixel_min, *pixel_max, *pixel_dim;
} Gpr_preprocess;

typedef struct
{
    char *name;
    double *alpha, *beta, *sigma, *kernel_parameters;
    double *mg_slope_calibration, *mg_offset_calibration, *percentage_slope_calibration, *percentage_offset_calibration;
} Gpr_compound;

typedef struct
{
    uint32_t *dim, *active_set_vectors_index;
    double *active_set_vectors;
    uint32_t *active_set_size_i, *active_set_size_j, *n_alpha, *n_beta;
    char *basis_function, *kernel_function;
    uint32_t *n_kernel_parameters, *n_compounds;
    Gpr_compound *compounds;
    Gpr_preprocess *preprocess;
} Gpr_model;

typedef struct
{
    char *name;
    double *percentage_slope_iba, *percentage_offset_iba;
    char *moisture_basis_name;
    double *moisture_basis_value;
} Gpr_user_input;

typedef struct
{
    uint32_t *active_set_size, *active_set_size_max_i, *active_set_size_max_j, *n_active_set_vectors;
    double *active_set_vectors;
    char *calibration_domain;
    double *fixed_oil_percentage;
    uint32_t *is_sbc, *n_models_total;
    Gpr_model *models_total;
    uint32_t *n_models;
    Gpr_model *models;
    uint32_t *n_user_input;
    Gpr_user_input *user_input;
} Gpr_calibration;

typedef struct
{
    char *calibration_type, *calibration_version;
    uint32_t *dim, *n_scans_sample, *n_scans_reference, *pixel_min, *pixel_max, *pixel_dim, *n_percentages_avg,
        *is_histogram_from_scans;
    double *wavelength_axis_vector;
    double *dark_scan_spectra, *reference_scan_spectra, *sample_scan_spectra;
    double *dark, *reference, *sample;
    double *wavelength_axis_vector_mother;
    double *smoothing_parameter, *mg_to_flow_rate;
    uint32_t *n_compounds;
    Compound *compounds;
    Gpr_calibration *gpr_calibration;
    Sensor_values *reference_sensors, *sample_sensors;
    uint32_t *test_blockage;
    void *blockage_data, *dft_data;
} Math_input;

typedef struct
{
    double *mg, *total_mg, *flow_rate, *percentages, *percentages_scans, *percentages_avg;
    double *dark, *reference, *sample;
    uint32_t *n_averaged_scans;
    double *percentage_averaged_scans;
    uint32_t *n_errors, *errors;
    uint8_t *errors_bitcoded, *is_outlier;
} Math_output;

typedef struct
{
    double *percentages_avg, *percentages_median, *percentages_min, *percentages_max, *percentages_std, *kernel_temp,
        *hectolitre_weight;
} Math_benchtop_output;

typedef struct
{
    double *percentage_min, *percentage_max, *hectolitre_weight_min, *hectolitre_weight_max;
} Compound_limit;

typedef struct
{
    uint32_t *test_mahalanobis;
    double *mahalanobis_mean, *mahalanobis_matrix, *mahalanobis_test_max;
    double *dark_spectrum_min, *dark_spectrum_max, *reference_spectrum_min, *reference_spectrum_max,
        *reference_spectrum_std_max, *pixel_outlier_min, *pixel_outlier_max, *elterman_min, *elterman_max,
        *elterman_outlier_max;
    Compound_limit *compound_limits;
    double *total_mg_min, *total_mg_max, *z_score_max;
    double *mainboard_temp_min, *mainboard_temp_max, *mainboard_temp_diff, *mcu_temp_min, *mcu_temp_max,
        *mcu_temp_diff, *ntc_temp_min, *ntc_temp_high, *ntc_temp_max, *ntc_temp_diff, *lamp_voltage_min,
        *lamp_voltage_max, *lamp_voltage_diff, *lamp_current_min, *lamp_current_max, *kernel_temp_low,
        *kernel_temp_high, *kernel_temp_delta;
    double *diff_to_ref_max, *diff_to_mean_max, *cos_to_ref_max, *cos_to_mean_max;
    double *total_mg_blockage, *reliability_min, *autostop_diff, *autostop_no_sample_max;
} Math_error_limits;

static const char *const COMPOUND_NAMES[4] = {"protein", "moisture", "carbohydrate", "oil"};

static int compound_slot(const char *name)
{
    for (int i = 0; i < 4; i++)
        if (name != NULL && strcmp(name, COMPOUND_NAMES[i]) == 0)
            return i;
    return -1;
}

static void add_error(Math_output *out, uint32_t code)
{
    if (*out->n_errors < MAX_ERRORS)
        out->errors[(*out->n_errors)++] = code;
}

static void mean_rows(const double *rows, uint32_t n_rows, uint32_t dim, double *mean)
{
    for (uint32_t p = 0; p < dim; p++)
    {
        double sum = 0;
        for (uint32_t r = 0; r < n_rows; r++)
            sum += rows[r * dim + p];
        mean[p] = n_rows > 0 ? sum / n_rows : 0;
    }
}

static double average(const double *values, uint32_t n)
{
    double sum = 0;
    for (uint32_t i = 0; i < n; i++)
        sum += values[i];
    return n > 0 ? sum / n : 0;
}

static void absorbance(const Math_input *in, const double *spectrum, double *a)
{
    for (uint32_t p = 0; p < *in->dim; p++)
    {
        double ratio = (spectrum[p] - in->dark[p]) / (in->reference[p] - in->dark[p]);
        a[p] = -log10(ratio > 1e-6 ? ratio : 1e-6);
    }
}

static double gpr_predict(const Gpr_model *m, const Gpr_compound *c, const double *a)
{
    uint32_t rows = *m->active_set_size_i, cols = *m->active_set_size_j, first = *m->preprocess->pixel_min;
    double length = *m->n_kernel_parameters > 0 ? c->kernel_parameters[0] : 1.0;
    double signal = *m->n_kernel_parameters > 1 ? c->kernel_parameters[1] : 1.0;
    const double *x = a + first;
    double y = 0;
    if (strcmp(m->basis_function, "constant") == 0 && *m->n_beta > 0)
        y = c->beta[0];
    else if (strcmp(m->basis_function, "linear") == 0 && *m->n_beta > 0)
    {
        y = c->beta[0];
        for (uint32_t j = 0; j + 1 < *m->n_beta && j < cols; j++)
            y += c->beta[j + 1] * x[j];
    }
    for (uint32_t i = 0; i < rows && i < *m->n_alpha; i++)
    {
        double d2 = 0;
        for (uint32_t j = 0; j < cols; j++)
        {
            double d = x[j] - m->active_set_vectors[i * cols + j];
            d2 += d * d;
        }
        y += c->alpha[i] * signal * signal * exp(-d2 / (2 * length * length));
    }
    return y;
}

static double on_basis(double value, double moisture, const char *basis, double basis_value)
{
    if (basis != NULL && strcmp(basis, "dry") == 0)
        return value * 100 / (100 - moisture);
    if (basis != NULL && strcmp(basis, "fixed") == 0)
        return value * (100 - basis_value) / (100 - moisture);
    return value;
}

/* Per-compound mg and percentage from one absorbance spectrum; returns the number of compounds. */
static uint32_t predict(const Math_input *in, const double *a, double *mg, double *pct)
{
    uint32_t nc = *in->n_compounds < MAX_COMPOUNDS ? *in->n_compounds : MAX_COMPOUNDS;
    const char *basis[MAX_COMPOUNDS] = {0};
    double basis_value[MAX_COMPOUNDS] = {0};
    const Gpr_calibration *gpr = in->gpr_calibration;
    memset(mg, 0, nc * sizeof(double));
    memset(pct, 0, nc * sizeof(double));
    if (gpr != NULL && strcmp(in->calibration_type, "gpr") == 0)
    {
        for (uint32_t m = 0; m < *gpr->n_models; m++)
            for (uint32_t k = 0; k < *gpr->models[m].n_compounds; k++)
            {
                const Gpr_compound *c = &gpr->models[m].compounds[k];
                int s = compound_slot(c->name);
                if (s < 0 || (uint32_t)s >= nc)
                    continue;
                mg[s] = *c->mg_slope_calibration * gpr_predict(&gpr->models[m], c, a) + *c->mg_offset_calibration;
                pct[s] = *c->percentage_slope_calibration * mg[s] + *c->percentage_offset_calibration;
            }
        if (*gpr->fixed_oil_percentage > 0 && nc > 3)
            pct[3] = *gpr->fixed_oil_percentage;
        for (uint32_t u = 0; u < *gpr->n_user_input; u++)
        {
            const Gpr_user_input *ui = &gpr->user_input[u];
            int s = compound_slot(ui->name);
            if (s < 0 || (uint32_t)s >= nc)
                continue;
            pct[s] = *ui->percentage_slope_iba * pct[s] + *ui->percentage_offset_iba;
            basis[s] = ui->moisture_basis_name;
            basis_value[s] = *ui->moisture_basis_value;
        }
    }
    else
    {
        uint32_t first = *in->pixel_min, n = *in->pixel_dim;
        for (uint32_t s = 0; s < nc; s++)
        {
            const Compound *c = &in->compounds[s];
            double raw = 0;
            if (c->regression_vector == NULL)
                continue;
            for (uint32_t j = 0; j < n; j++)
                raw += c->regression_vector[j] * a[first + j];
            mg[s] = *c->mg_slope_calibration * raw + *c->mg_offset_calibration;
            pct[s] = *c->percentage_slope_calibration * mg[s] + *c->percentage_offset_calibration;
            pct[s] = *c->percentage_slope_iba * pct[s] + *c->percentage_offset_iba;
            basis[s] = c->moisture_basis_name;
            basis_value[s] = *c->moisture_basis_value;
        }
    }
    if (nc > 1)
        for (uint32_t s = 0; s < nc; s++)
            if (s != 1)
                pct[s] = on_basis(pct[s], pct[1], basis[s], basis_value[s]);
    return nc;
}

/* Percentages of the averaged sample spectrum of an input. */
static uint32_t sample_percentages(const Math_input *in, double *mg, double *pct)
{
    uint32_t dim = *in->dim;
    double *spectrum = malloc(dim * sizeof(double)), *a = malloc(dim * sizeof(double));
    mean_rows(in->sample_scan_spectra, *in->n_scans_sample, dim, spectrum);
    absorbance(in, spectrum, a);
    uint32_t nc = predict(in, a, mg, pct);
    free(spectrum);
    free(a);
    return nc;
}

void run_test_reference(Math_input *input, Math_output *output, Math_error_limits *err_lims)
{
    uint32_t dim = *input->dim;
    memset(output->errors, 0, MAX_ERRORS * sizeof(uint32_t));
    *output->n_errors = 0;
    mean_rows(input->dark_scan_spectra, *input->n_scans_reference, dim, input->dark);
    mean_rows(input->reference_scan_spectra, *input->n_scans_reference, dim, input->reference);
    memcpy(output->dark, input->dark, dim * sizeof(double));
    memcpy(output->reference, input->reference, dim * sizeof(double));
    double dark = average(input->dark, dim), light = average(input->reference, dim) - dark;
    if (dark < *err_lims->dark_spectrum_min || dark > *err_lims->dark_spectrum_max)
        add_error(output, 20120);
    if (light < *err_lims->reference_spectrum_min)
        add_error(output, 60110);
    else if (light > *err_lims->reference_spectrum_max)
        add_error(output, 60120);
}

void run_calculate(Math_input *input, Math_output *output, Math_error_limits *err_lims)
{
    uint32_t dim = *input->dim, n_scans = *input->n_scans_sample, nc = *input->n_compounds;
    double *a = malloc(dim * sizeof(double)), mg[MAX_COMPOUNDS], pct[MAX_COMPOUNDS];
    for (uint32_t s = 0; s < n_scans; s++)
    {
        absorbance(input, input->sample_scan_spectra + s * dim, a);
        predict(input, a, mg, pct);
        for (uint32_t c = 0; c < nc && c < MAX_COMPOUNDS; c++)
            output->percentages_scans[s * nc + c] = pct[c];
    }
    free(a);
    mean_rows(input->sample_scan_spectra, n_scans, dim, input->sample);
    memcpy(output->sample, input->sample, dim * sizeof(double));
    *output->n_averaged_scans = n_scans;
    *output->percentage_averaged_scans = 100.0;
    nc = sample_percentages(input, mg, pct);
    *output->total_mg = 0;
    for (uint32_t c = 0; c < nc; c++)
    {
        output->mg[c] = mg[c];
        output->percentages[c] = pct[c];
        output->percentages_avg[c] = pct[c];
        *output->total_mg += mg[c];
        if (c < 4 && pct[c] > *err_lims->compound_limits[c].percentage_max)
            add_error(output, 70110);
        else if (c < 4 && pct[c] < *err_lims->compound_limits[c].percentage_min)
            add_error(output, 70120);
    }
    *output->flow_rate = *output->total_mg * *input->mg_to_flow_rate;
}

void run_average(double *percentages, Math_input *input, Math_output *output, Math_error_limits *err_lims)
{
    (void)err_lims;
    uint32_t rows = *input->n_percentages_avg, nc = *input->n_compounds;
    for (uint32_t c = 0; c < nc; c++)
    {
        double sum = 0;
        for (uint32_t r = 0; r < rows; r++)
            sum += percentages[r * nc + c];
        output->percentages_avg[c] = rows > 0 ? sum / rows : 0;
    }
}

static int compare_doubles(const void *x, const void *y)
{
    double a = *(const double *)x, b = *(const double *)y;
    return (a > b) - (a < b);
}

void run_benchtop_output(uint32_t *n_output, uint32_t *outlier_method, uint32_t *window_size, Math_input *input,
                         Math_output *output, Math_benchtop_output *bt_out)
{
    uint32_t n = *n_output, nc = *input[0].n_compounds;
    uint32_t first = *window_size > 0 && n > *window_size ? n - *window_size : 0;
    double *values = malloc((n + 1) * sizeof(double));
    for (uint32_t c = 0; c < nc; c++)
    {
        uint32_t k = 0;
        for (uint32_t i = first; i < n; i++)
            if (output[i].errors[0] == 0)
                values[k++] = output[i].percentages[c];
        double mean = average(values, k), var = 0;
        for (uint32_t i = 0; i < k; i++)
            var += (values[i] - mean) * (values[i] - mean);
        double std = k > 1 ? sqrt(var / (k - 1)) : 0;
        qsort(values, k, sizeof(double), compare_doubles);
        bt_out->percentages_avg[c] = mean;
        bt_out->percentages_std[c] = std;
        bt_out->percentages_min[c] = k > 0 ? values[0] : 0;
        bt_out->percentages_max[c] = k > 0 ? values[k - 1] : 0;
        bt_out->percentages_median[c] = k == 0 ? 0 : k % 2 ? values[k / 2] : (values[k / 2 - 1] + values[k / 2]) / 2;
        for (uint32_t i = first; i < n; i++)
            if (c == 0)
                *output[i].is_outlier = 0;
        if (*outlier_method != 0 && k > 2)
            for (uint32_t i = first; i < n; i++)
                if (output[i].errors[0] == 0 && fabs(output[i].percentages[c] - mean) > 3 * std)
                    *output[i].is_outlier = 1;
    }
    free(values);
}

int run_benchtop_autostop(uint32_t *n_output, uint32_t *n_test_points, Math_input *input, Math_error_limits *err_lims)
{
    uint32_t n = *n_output, k = *n_test_points, nc = *input[0].n_compounds;
    double mg[MAX_COMPOUNDS], pct[MAX_COMPOUNDS], sum[MAX_COMPOUNDS] = {0}, sum2[MAX_COMPOUNDS] = {0};
    if (k < 2 || n < k)
        return 0;
    for (uint32_t i = n - k; i < n; i++)
    {
        sample_percentages(&input[i], mg, pct);
        for (uint32_t c = 0; c < nc && c < MAX_COMPOUNDS; c++)
        {
            sum[c] += pct[c];
            sum2[c] += pct[c] * pct[c];
        }
    }
    for (uint32_t c = 0; c < nc && c < MAX_COMPOUNDS; c++)
    {
        double var = (sum2[c] - sum[c] * sum[c] / k) / (k - 1);
        if (sqrt(var > 0 ? var : 0) / sqrt(k) >= *err_lims->autostop_diff)
            return 0;
    }
    return 1;
}

void get_version(char *version)
{
    strcpy(version, "2.4.1-standin");
}

void run_benchtop_kernel_temperature_test(uint32_t *number_of_inputs, Math_input *inputs_start,
                                          Math_output *outputs_start, Math_benchtop_output *benchtop_output,
                                          Math_error_limits *error_limits)
{
    (void)outputs_start;
    (void)error_limits;
    double sum = 0;
    int count = 0;
    for (uint32_t i = 0; i < *number_of_inputs; i++)
        for (int t = 0; t < 17; t++)
        {
            double value = inputs_start[i].sample_sensors->kernel_temp[t];
            if (value > -100)
            {
                sum += value;
                count++;
            }
        }
    *benchtop_output->kernel_temp = count > 0 ? sum / count : NAN;
}

void calculate_hectolitre_weight(double *mass_g, double *volume_l, const char *species_name, uint8_t *is_iso_compaction,
                                 const char *hectolitre_weight_unit, Math_benchtop_output *bt_out)
{
    (void)species_name;
    (void)is_iso_compaction;
    double kg_per_hl = *mass_g / 1000.0 / (*volume_l / 100.0);
    if (strstr(hectolitre_weight_unit, "Imp") != NULL || strstr(hectolitre_weight_unit, "imp") != NULL)
        kg_per_hl *= 0.80181;
    else if (strstr(hectolitre_weight_unit, "lb") != NULL)
        kg_per_hl *= 0.77688;
    *bt_out->hectolitre_weight = kg_per_hl;
}
